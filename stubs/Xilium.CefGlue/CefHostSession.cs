// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the host session: it plays Chromium's browser process and the page
// scripts for a render process handler, one operation a line, and prints what the renderer sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xilium.CefGlue
{
    /// <summary>
    /// Drives a render process handler on the calling thread, which becomes the renderer thread.
    /// Input lines: {"do":"browser"|"load"|"call"|"get"|"message"|"throw"|"release"|"destroy"|"wait", ...}.
    /// Output lines: send, js, callback, return, exception, value.
    /// Page script keeps values in variables that a path may start with: a page function {"$fn":"cb"}
    /// keeps the arguments of its last call as the array $cb, a call line with "as":"x" keeps its
    /// result as $x (so "$cb.0.server.listen" is a function of an object that a callback was given).
    /// </summary>
    public sealed class CefHostSession
    {
        private const int QuietMilliseconds = 250;      // after each operation
        private const int EndQuietMilliseconds = 1000;  // at the end of the input
        private const int MaxSettleMilliseconds = 10000;

        private readonly CefRenderProcessHandler m_handler;
        private readonly TextWriter m_output;
        private readonly Dictionary<int, BrowserData> m_browsers = new Dictionary<int, BrowserData>();
        private readonly Dictionary<string, FrameData> m_frames = new Dictionary<string, FrameData>();
        private bool m_started;

        public CefHostSession(CefRenderProcessHandler handler, TextWriter output)
        {
            m_handler = handler ?? new NoHandler();
            m_output = output ?? throw new ArgumentNullException(nameof(output));
            CefRuntime.RendererThread = Thread.CurrentThread;
        }

        public void Start()
        {
            CefRuntime.RendererThread = Thread.CurrentThread;
            if (!m_started)
            {
                m_started = true;
                m_handler.OnWebKitInitialized();
            }
        }

        public int Run(TextReader input)
        {
            Start();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    Execute(line);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("error in line " + line + ": " + e);
                }
            }
            Settle(EndQuietMilliseconds);
            return 0;
        }

        public void Execute(string jsonLine)
        {
            if (string.IsNullOrWhiteSpace(jsonLine))
            {
                return;
            }
            var o = (JObject)CefData.Parse(jsonLine);
            string S(string name) => o[name]?.Type == JTokenType.Null ? null : (string)o[name];
            string J(string name) => o[name] == null || o[name].Type == JTokenType.Null ? null : o[name].ToString(Formatting.None);
            var frame = S("frame");
            switch (S("do"))
            {
                case "browser": CreateBrowser((int)o["id"], J("extra")); break;
                case "load": Load((int)o["browser"], frame, S("url"), (bool?)o["main"] ?? false, S("name")); break;
                case "call": Call(frame, S("path"), J("args") ?? "[]", S("as")); break;
                case "get": Get(frame, S("path")); break;
                case "message": Message((int?)o["browser"] ?? Frame(frame).Browser.Id, frame, S("name"), J("args") ?? "[]"); break;
                case "throw": Throw(frame, S("message"), S("function"), S("script")); break;
                case "release": Release(frame); break;
                case "destroy": Destroy((int)o["browser"]); break;
                case "wait": Wait((int)o["ms"]); break;
                default: throw new ArgumentException("Unknown operation: " + jsonLine);
            }
        }

        public void CreateBrowser(int id, string extraJson)
        {
            Begin();
            if (m_browsers.ContainsKey(id))
            {
                throw new InvalidOperationException("Browser " + id + " exists.");
            }
            var browser = m_browsers[id] = new BrowserData(id, this);
            var extra = extraJson == null ? null : new CefDictionaryValue((SortedDictionary<string, object>)CefData.FromJson((JObject)CefData.Parse(extraJson)));
            m_handler.OnBrowserCreated(new CefBrowser(browser), extra);
            Settle(QuietMilliseconds);
        }

        /// <summary>Navigates the frame (created on first use): the old page context goes, a new one comes.</summary>
        public void Load(int browserId, string frameId, string url, bool isMain, string name)
        {
            Begin();
            var browser = Browser(browserId);
            if (!m_frames.TryGetValue(frameId, out var frame))
            {
                frame = m_frames[frameId] = new FrameData(frameId, browser);
                browser.Frames.Add(frame);
            }
            ReleaseContext(frame);
            frame.Url = url ?? "";
            frame.Name = name ?? "";
            frame.IsMain = isMain;
            if (isMain || browser.Main == frame)
            {
                browser.Main = isMain ? frame : null;
            }
            frame.Context = new V8ContextData(frame);
            InContext(frame.Context, () => m_handler.OnContextCreated(new CefBrowser(browser), new CefFrame(frame), new CefV8Context(frame.Context)));
            Settle(QuietMilliseconds);
        }

        /// <summary>
        /// Page script calls the function at path with the JSON arguments; {"$fn":"cb"} is a page
        /// function. With keepAs, the result is kept as the page variable $keepAs.
        /// </summary>
        public void Call(string frameId, string path, string argsJson, string keepAs = null)
        {
            Begin();
            var context = LiveContext(frameId);
            InContext(context, () =>
            {
                var error = Resolve(context, path, out var holder, out var function);
                if (error == null && !function.IsFunction)
                {
                    error = "Uncaught TypeError: " + path + " is not a function";
                }
                if (error != null)
                {
                    Print("exception " + error);
                    return;
                }
                var args = ((JArray)CefData.Parse(argsJson)).Select(a => new CefV8Value(PageValue(a, context))).ToArray();
                var result = function.ExecuteFunction(holder, args);
                if (result != null && keepAs != null)
                {
                    context.PageVariables[keepAs] = result.m_data;
                }
                Print(result != null ? "return " + Json(result) : "exception " + (function.GetException()?.Message ?? "Uncaught Error: the call failed"));
            });
            Settle(QuietMilliseconds);
        }

        public void Get(string frameId, string path)
        {
            Begin();
            var context = LiveContext(frameId);
            InContext(context, () =>
            {
                var error = Resolve(context, path, out _, out var value);
                Print(error != null ? "exception " + error : "value " + path + " " + Json(value));
            });
            Settle(QuietMilliseconds);
        }

        /// <summary>The browser process sends a message to the frame (the main frame when frameId is null).</summary>
        public void Message(int browserId, string frameId, string name, string argsJson)
        {
            Begin();
            var browser = Browser(browserId);
            var frame = frameId != null ? Frame(frameId) : browser.Main ?? throw new InvalidOperationException("Browser " + browserId + " has no main frame.");
            var message = CefProcessMessage.Create(name);
            message.Arguments.m_items.AddRange((List<object>)CefData.FromJson(CefData.Parse(argsJson)));
            m_handler.OnProcessMessageReceived(new CefBrowser(browser), new CefFrame(frame), CefProcessId.Browser, message);
            Settle(QuietMilliseconds);
        }

        /// <summary>Page script throws an exception that nothing catches.</summary>
        public void Throw(string frameId, string message, string function, string script)
        {
            Begin();
            var context = LiveContext(frameId);
            var frame = context.Frame;
            InContext(context, () => m_handler.OnUncaughtException(new CefBrowser(frame.Browser), new CefFrame(frame), new CefV8Context(context),
                new CefV8Exception(message, script, 0), new CefV8StackTrace(new CefV8StackFrame(function, script))));
            Settle(QuietMilliseconds);
        }

        public void Release(string frameId)
        {
            Begin();
            ReleaseContext(Frame(frameId));
            Settle(QuietMilliseconds);
        }

        /// <summary>Closes the browser: its page contexts are released first, as in Chromium.</summary>
        public void Destroy(int browserId)
        {
            Begin();
            var browser = Browser(browserId);
            foreach (var frame in browser.Frames)
            {
                ReleaseContext(frame);
                m_frames.Remove(frame.Id);
            }
            m_browsers.Remove(browserId);
            m_handler.OnBrowserDestroyed(new CefBrowser(browser));
            Settle(QuietMilliseconds);
        }

        /// <summary>Runs renderer tasks for the given time.</summary>
        public void Wait(int ms)
        {
            Begin();
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                CefRuntime.RunRendererTasks();
                var left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                {
                    break;
                }
                CefRuntime.WaitForRendererTask(left);
            }
            Settle(QuietMilliseconds);
        }

        internal void Print(string line)
        {
            lock (m_output)
            {
                m_output.WriteLine(line);
                m_output.Flush();
            }
        }

        /// <summary>CEF drops what a frame is asked to do off the renderer thread; this says so on stderr.</summary>
        internal bool OnRendererThread(string what)
        {
            if (CefRuntime.CurrentlyOn(CefThreadId.Renderer))
            {
                return true;
            }
            Console.Error.WriteLine("CEF: " + what + " called off the renderer thread is dropped.");
            return false;
        }

        private void Begin()
        {
            Start();
            CefRuntime.RunRendererTasks();
        }

        /// <summary>Runs renderer tasks until none has come for the quiet time.</summary>
        private static void Settle(int quietMilliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(MaxSettleMilliseconds);
            do
            {
                CefRuntime.RunRendererTasks();
            }
            while (CefRuntime.WaitForRendererTask(quietMilliseconds) && DateTime.UtcNow < end);
        }

        private static void InContext(V8ContextData context, Action action)
        {
            V8ContextData.Enter(context);
            try
            {
                action();
            }
            finally
            {
                V8ContextData.Exit(context);
            }
        }

        private void ReleaseContext(FrameData frame)
        {
            var context = frame.Context;
            if (context != null && context.Live)
            {
                InContext(context, () => m_handler.OnContextReleased(new CefBrowser(frame.Browser), new CefFrame(frame), new CefV8Context(context)));
                context.Live = false;
            }
        }

        private BrowserData Browser(int id) =>
            m_browsers.TryGetValue(id, out var browser) ? browser : throw new InvalidOperationException("No browser " + id + ".");

        private FrameData Frame(string id) =>
            id != null && m_frames.TryGetValue(id, out var frame) ? frame : throw new InvalidOperationException("No frame " + id + ".");

        private V8ContextData LiveContext(string frameId)
        {
            var context = Frame(frameId).Context;
            return context != null && context.Live ? context : throw new InvalidOperationException("Frame " + frameId + " has no page.");
        }

        /// <summary>Reads the dotted path from the global object, as page script would; an error text or null.</summary>
        private static string Resolve(V8ContextData context, string path, out CefV8Value holder, out CefV8Value value)
        {
            holder = value = new CefV8Value(context.Global);
            foreach (var key in (path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (key[0] == '$' && value.m_data == context.Global)
                {
                    value = new CefV8Value(context.PageVariables.TryGetValue(key.Substring(1), out var variable) ? variable : V8Data.Undefined);
                    continue;
                }
                // Page script in V8 can read properties of a string, number or boolean:
                // "abc".length gives 3, and a missing property gives undefined. Here any value
                // that is not an object stops the path with a TypeError. V8 only throws that
                // TypeError for null and undefined.
                if (!value.IsObject)
                {
                    return "Uncaught TypeError: Cannot read properties of " + (value.IsUndefined ? "undefined" : Json(value)) + " (reading '" + key + "')";
                }
                holder = value;
                value = holder.GetValue(key);
                if (value == null)
                {
                    return holder.GetException()?.Message ?? "Uncaught Error: " + key + " can't be read";
                }
            }
            return null;
        }

        /// <summary>A value made by page script from JSON.</summary>
        private V8Data PageValue(JToken token, V8ContextData context)
        {
            switch (token.Type)
            {
                case JTokenType.Null: return new V8Data(V8Kind.Null);
                case JTokenType.Boolean: return new V8Data(V8Kind.Bool, (bool)token);
                case JTokenType.Integer:
                case JTokenType.Float: return new V8Data(V8Kind.Number, (double)token);
                case JTokenType.Array:
                    var array = new V8Data(V8Kind.Array, null, context);
                    array.Items.AddRange(token.Select(t => PageValue(t, context)));
                    return array;
                case JTokenType.Object:
                    var o = (JObject)token;
                    if (o.Count == 1 && o["$fn"]?.Type == JTokenType.String)
                    {
                        var name = (string)o["$fn"];
                        if (!context.PageFunctions.TryGetValue(name, out var function))
                        {
                            function = context.PageFunctions[name] = new V8Data(V8Kind.Function, null, context) { Name = name, Handler = new PageFunction(this, context) };
                        }
                        return function;
                    }
                    var obj = new V8Data(V8Kind.Object, null, context);
                    foreach (var property in o.Properties())
                    {
                        obj.Put(property.Name, new V8Property { Value = PageValue(property.Value, context) });
                    }
                    return obj;
                default: return new V8Data(V8Kind.String, (string)token);
            }
        }

        private static string Json(CefV8Value value) => ToJson(value, new HashSet<V8Data>()).ToString(Formatting.None);

        /// <summary>A value as JSON; a function as "function name", undefined as "undefined", a date as ISO text, an array buffer as its byte count.</summary>
        private static JToken ToJson(CefV8Value value, HashSet<V8Data> path)
        {
            if (value == null || value.IsNull)
            {
                return JValue.CreateNull();
            }
            var d = value.m_data;
            switch (d.Kind)
            {
                case V8Kind.Undefined: return "undefined";
                case V8Kind.Bool:
                case V8Kind.String: return new JValue(d.Primitive);
                case V8Kind.Number:
                    var n = d.Number;
                    return double.IsNaN(n) || double.IsInfinity(n) ? JValue.CreateNull()
                        : n == Math.Floor(n) && Math.Abs(n) < 9007199254740992 ? new JValue((long)n) : new JValue(n);
                case V8Kind.Date:
                    var time = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)d.Primitive * 10);
                    return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                case V8Kind.Function: return "function " + d.Name;
                case V8Kind.ArrayBuffer: return d.Bytes.Length;
            }
            if (!path.Add(d))
            {
                return "[Circular]";
            }
            JToken result;
            if (d.Kind == V8Kind.Array)
            {
                result = new JArray(Enumerable.Range(0, d.Items.Count).Select(i => ToJson(value.GetValue(i), path)));
            }
            else
            {
                value.TryGetKeys(out var keys);
                result = new JObject((keys ?? new string[0]).Select(k => new JProperty(k, ToJson(value.GetValue(k), path))));
            }
            path.Remove(d);
            return result;
        }

        /// <summary>A function of page script: prints its arguments when called and keeps them for "$name" paths.</summary>
        private sealed class PageFunction : CefV8Handler
        {
            private readonly CefHostSession m_session;
            private readonly V8ContextData m_context;

            public PageFunction(CefHostSession session, V8ContextData context)
            {
                m_session = session;
                m_context = context;
            }

            protected internal override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                m_session.Print("callback " + name + " " + new JArray(arguments.Select(a => ToJson(a, new HashSet<V8Data>()))).ToString(Formatting.None));
                var kept = new V8Data(V8Kind.Array, null, m_context);
                kept.Items.AddRange(arguments.Select(a => a.m_data));
                m_context.PageVariables[name] = kept;
                returnValue = null;
                exception = null;
                return true;
            }
        }

        private sealed class NoHandler : CefRenderProcessHandler
        {
        }
    }
}
