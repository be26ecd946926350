/*
 * Runs the renderer as a child mono process and checks which page APIs it builds from command-line
 * switches and from browser answers. RunRenderer writes the fixed App lines and then a test's
 * session lines to the renderer's standard input. It returns standard output as lines, and the
 * first two tests search those lines for send, callback and value records. The third test uses
 * Session instead: it answers an init call with an object that carries OdkObjectContract, then
 * drives the resulting proxy's method and event. The types at the top give ISampleApi parameter
 * types that refer to themselves, and give ISampleRecorder the contract the proxy is built from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CEFBrowserProcess.CEF;
using IxneVia.Client;
using Ixnevia.ODK.Common.Attributes;
using ODKv2API;
using Xunit;

namespace ODKv2API
{
    /// <summary>
    /// Reached only through walk's LoopCallback&lt;ILoopPayload&gt; argument, whose payload's State
    /// property has this type; the second test expects each member name mapped to itself.
    /// </summary>
    public enum LoopState
    {
        Idle,
        Busy
    }

    /// <summary>A parameter type that refers to itself.</summary>
    public class LoopNode
    {
        /// <summary>
        /// Next points back to LoopNode, so the enum scan of walk's parameters meets a cycle; the
        /// test still expects LoopState to appear once.
        /// </summary>
        public LoopNode Next { get; set; }
    }

    /// <summary>A callback payload whose interface refers to itself.</summary>
    public interface ILoopPayload
    {
        ILoopPayload Parent { get; }

        LoopState State { get; }
    }

    /// <summary>
    /// Adds nothing to JSFunctionDescriptor; its type argument ILoopPayload is what leads the scan
    /// to LoopState.
    /// </summary>
    public class LoopCallback<T> : JSFunctionDescriptor
    {
    }
}

namespace ValnoNo.Tests
{
    /// <summary>
    /// An object of the browser process that the page gets as a proxy.
    /// </summary>
    [OdkObject("sample", "Recorder")]
    public interface ISampleRecorder
    {
        string name { get; }

        /// <summary>
        /// The test raises this event with InvokeEvent named sample.Recorder.onStateChanged_7,
        /// which joins the two OdkObject strings, the event name and the object Id.
        /// </summary>
        event Action<object> onStateChanged;

        void start(string name, Action<object> callback);
    }

    /// <summary>
    /// The second test reaches this interface's members under the global name sampleApi, as in
    /// sampleApi.hello.
    /// </summary>
    [InjectedName("sampleApi")]
    public interface ISampleApi
    {
        void hello(string name, JSFunctionDescriptor callback);

        void walk(LoopNode node, LoopCallback<ILoopPayload> callback);
    }

    public class DynamicApiTests
    {
        /// <summary>
        /// Sent before every test's lines: browser 1 with extra info for uid dynapp and permissions
        /// 0, then its main frame f1 loading index.html of that app, which later lines address as
        /// frame f1 or browser 1.
        /// </summary>
        private const string App = "{\"do\":\"browser\",\"id\":1,\"extra\":{\"uid\":\"dynapp\",\"permissions\":0,\"internal-api\":0,\"is-main-window\":true}}\n"
            + "{\"do\":\"load\",\"browser\":1,\"frame\":\"f1\",\"url\":\"ixnevia-extension://dynapp/index.html\",\"main\":true,\"name\":\"main\"}";

        /// <summary>
        /// Starts the renderer as its user does, with the switches and the session lines; gives its output lines.
        /// </summary>
        private static string[] RunRenderer(string switches, string session)
        {
            // Each run gets a fresh data folder, passed in IXNEVIA_DATA_ROOT and deleted in the
            // finally block even when an assertion fails.
            var root = Path.Combine(Path.GetTempPath(), "valnono-" + Guid.NewGuid().ToString("N"));
            var exe = typeof(OWCefRenderProcessHandler).Assembly.Location;
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" --type=renderer " + switches)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["IXNEVIA_DATA_ROOT"] = root;
            try
            {
                using (var process = Process.Start(info))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Standard error is drained so that a full pipe cannot stall the child; its
                    // text is not checked.
                    process.StandardError.ReadToEndAsync();
                    process.StandardInput.Write(App + "\n" + session + "\n");
                    // Closing standard input lets the renderer see the end of its lines; the test
                    // then waits up to 20 seconds for it to exit.
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(20000));
                    return output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            finally
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
            }
        }

        [Fact]
        public void DynamicApiIsInjectedAndGetsMediaCallbacks()
        {
            // The --ow-dynamic value is a JSON object escaped twice, once for C# and once for the
            // quoted argument; the entry with an empty object, ixnevia.nothing, is expected to
            // read as undefined.
            var output = RunRenderer("\"--ow-dynamic={\\\"ixnevia.media\\\":{\\\"device\\\":\\\"cam0\\\"},\\\"ixnevia.nothing\\\":{}}\"",
                "{\"do\":\"call\",\"frame\":\"f1\",\"path\":\"ixnevia.media.onMediaEvent.addListener\",\"args\":[{\"$fn\":\"media\"}]}\n"
                + "{\"do\":\"message\",\"browser\":1,\"frame\":\"f1\",\"name\":\"MediaCallback\",\"args\":[\"S_recording\",{\"id\":7}]}\n"
                + "{\"do\":\"get\",\"frame\":\"f1\",\"path\":\"ixnevia.nothing\"}");

            Assert.Contains("send EventListenerAdded [\"ixnevia.media.onMediaEvent\",\"f1\",\"\"]", output);
            Assert.Contains("callback media [[\"recording\",{\"id\":7}]]", output);
            Assert.Contains("value ixnevia.nothing \"undefined\"", output);
        }

        [Fact]
        public void OwApiTypesAreGlobalsAndOwPermissionsApply()
        {
            // The first --owapi names a type with its assembly and the second names a type alone;
            // ixnevia.io.exist is expected to succeed although App gives permissions 0, so
            // --ow-permissions=1 must supply the permission.
            var output = RunRenderer("--owapi=ValnoNo.Tests.ISampleApi,ValnoNo.Tests --owapi=ODKv2API.TeamSpeak.IxneviaTeamspeak --ow-permissions=1",
                "{\"do\":\"call\",\"frame\":\"f1\",\"path\":\"sampleApi.hello\",\"args\":[\"x\",{\"$fn\":\"cb\"}]}\n"
                + "{\"do\":\"get\",\"frame\":\"f1\",\"path\":\"IxneviaTeamspeak.init\"}\n"
                + "{\"do\":\"get\",\"frame\":\"f1\",\"path\":\"sampleApi.enums.LoopState\"}\n"
                + "{\"do\":\"call\",\"frame\":\"f1\",\"path\":\"ixnevia.io.exist\",\"args\":[\"/\",{\"$fn\":\"exists\"}]}");

            Assert.Contains("send InvokeFunction [\"sampleApi.hello\",[\"S_x\",1],\"\"]", output);
            Assert.Contains("value IxneviaTeamspeak.init \"function init\"", output);
            // Types that refer to themselves are scanned once for their enums.
            Assert.Contains("value sampleApi.enums.LoopState {\"Idle\":\"Idle\",\"Busy\":\"Busy\"}", output);
            Assert.Contains(output, l => l.StartsWith("callback exists [{\"success\":true"));
        }

        [Fact]
        public void OdkObjectAnswerBecomesProxyWithObjectIdAndEvents()
        {
            var session = Session.App("proxyapp");
            // The init result comes later; the callback id to answer is the second item of the
            // sent argument list.
            var send = session.Call("ixnevia.teamspeak.init", "[{},{\"$fn\":\"got\"}]").Single(l => l.StartsWith("send InvokeFunction "));
            var callbackId = (int)Session.Json(send, "send InvokeFunction ")[1][1];
            // The answer's first argument is an O_ JSON object whose recorder property holds the
            // contract type and Id 7, which the page then reaches as $got.0.recorder.
            session.Host.Message(session.BrowserId, session.Frame, "AsyncInvokeFunction",
                $"[{callbackId},[\"O_{{\\\"recorder\\\":{{\\\"OdkObjectContract\\\":\\\"ValnoNo.Tests.ISampleRecorder, ValnoNo.Tests\\\",\\\"Id\\\":\\\"7\\\"}}}}\"],false]");

            var start = session.Call("$got.0.recorder.start", "[\"clip\",{\"$fn\":\"started\"}]").Single(l => l.StartsWith("send InvokeFunction "));
            // Calls on the proxy are named with the OdkObject namespace, as in sample.start, and
            // carry the object's Id as the third item.
            Assert.Equal("7", (string)Session.Json(start, "send InvokeFunction ")[2]);
            Assert.Equal("sample.start", (string)Session.Json(start, "send InvokeFunction ")[0]);

            session.Call("$got.0.recorder.onStateChanged.addListener", "[{\"$fn\":\"state\"}]");
            session.Host.Message(session.BrowserId, session.Frame, "InvokeEvent", "[\"sample.Recorder.onStateChanged_7\",[\"S_recording\"]]");
            Assert.Contains("callback state [\"recording\"]", session.Take());

            // A contract type that this process can't load gives no proxy; the renderer goes on.
            send = session.Call("ixnevia.teamspeak.init", "[{},{\"$fn\":\"lost\"}]").Single(l => l.StartsWith("send InvokeFunction "));
            session.Host.Message(session.BrowserId, session.Frame, "AsyncInvokeFunction",
                $"[{(int)Session.Json(send, "send InvokeFunction ")[1][1]},[\"O_{{\\\"recorder\\\":{{\\\"OdkObjectContract\\\":\\\"ValnoNo.Tests.NoSuchRecorder, ValnoNo.Tests\\\",\\\"Id\\\":\\\"8\\\"}}}}\"],false]");
            // A get after the unloadable contract still gets an answer, which shows the renderer
            // kept running.
            Assert.Equal("function init", (string)session.Get("ixnevia.teamspeak.init"));
        }
    }
}
