using System;
using System.IO;
using System.Linq;
using System.Threading;
using CEFBrowserProcess.CEF;
using Newtonsoft.Json.Linq;
using Xilium.CefGlue;

namespace ValnoNo.Tests
{
    /// <summary>
    /// A renderer host session over the program's own render process handler, with a browser and
    /// frame ids of its own so that tests don't share page state.
    /// </summary>
    internal sealed class Session
    {
        private static int s_NextBrowserId = 100;
        private readonly StringWriter m_Output = new StringWriter();
        private int m_Read = 0;

        public CefHostSession Host { get; }
        public int BrowserId { get; private set; }
        public string Frame => "f" + BrowserId;

        public Session()
        {
            Host = new CefHostSession(OWCefRenderProcessHandler.Instance, m_Output);
        }

        /// <summary>
        /// Creates a browser for an app with the given uid and loads url into its main frame.
        /// </summary>
        public Session Open(string url, string extraJson = null, bool isMain = true)
        {
            BrowserId = Interlocked.Increment(ref s_NextBrowserId);
            Host.CreateBrowser(BrowserId, extraJson);
            Host.Load(BrowserId, Frame, url, isMain, "main");
            return this;
        }

        public static Session App(string uid, int permissions = 0, int internalApi = 0, string extra = "")
        {
            return new Session().Open($"ixnevia-extension://{uid}/index.html",
                $"{{\"uid\":\"{uid}\",\"permissions\":{permissions},\"internal-api\":{internalApi}{extra}}}");
        }

        /// <summary>
        /// The output lines printed since the last call.
        /// </summary>
        public string[] Take()
        {
            var lines = m_Output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            var taken = lines.Skip(m_Read).ToArray();
            m_Read = lines.Length;
            return taken;
        }

        /// <summary>
        /// Calls the page function at path; gives the lines printed by the call.
        /// </summary>
        public string[] Call(string path, string argsJson = "[]", string frame = null)
        {
            Host.Call(frame ?? Frame, path, argsJson);
            return Take();
        }

        public JToken Get(string path, string frame = null)
        {
            Host.Get(frame ?? Frame, path);
            return JToken.Parse(Take().Last(l => l.StartsWith("value " + path + " ")).Substring(("value " + path + " ").Length));
        }

        /// <summary>
        /// Whether the page sees a value at path.
        /// </summary>
        public bool Has(string path, string frame = null)
        {
            return (Get(path, frame) as JValue)?.Value as string != "undefined";
        }

        public static JToken Json(string line, string prefix)
        {
            return JToken.Parse(line.Substring(prefix.Length));
        }
    }
}
