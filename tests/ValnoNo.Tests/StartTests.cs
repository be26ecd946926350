/*
 * Checks the basic start path. An app page gets the ixnevia object with its namespaces, and an
 * async call goes out to the browser as InvokeFunction and comes back through AsyncInvokeFunction
 * to the page callback. A helper started without file and output switches returns 1001 from Run.
 */
using System.Linq;
using CEFBrowserProcess.SubProcess;
using Xunit;

namespace ValnoNo.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppPageGetsIxneviaWithItsNamespaces()
        {
            var session = Session.App("startapp");

            var ixnevia = session.Get("ixnevia");

            foreach (var name in new[] { "io", "extensions", "web", "windows", "teamspeak" })
            {
                Assert.NotNull(ixnevia[name]);
            }
            // Get prints a function as "function " followed by its name, so init shows up as this
            // string.
            Assert.Equal("function init", (string)ixnevia["teamspeak"]["init"]);
        }

        [Fact]
        public void AsyncCallReachesBrowserAndAnswerReachesCallback()
        {
            var session = Session.App("asyncapp");

            // The object argument leaves as "O_" plus its JSON, and the callback is replaced by a
            // numeric id at args[1][1].
            var send = session.Call("ixnevia.teamspeak.init", "[{\"name\":\"x\"},{\"$fn\":\"cb\"}]").Single(l => l.StartsWith("send InvokeFunction "));
            var args = Session.Json(send, "send InvokeFunction ");
            Assert.Equal("ixnevia.teamspeak.init", (string)args[0]);
            Assert.Equal("O_{\"name\":\"x\"}", (string)args[1][0]);

            var callbackId = (int)args[1][1];
            // Answering with that id and an "O_" result calls cb with the parsed object.
            session.Host.Message(session.BrowserId, session.Frame, "AsyncInvokeFunction", $"[{callbackId},[\"O_{{\\\"success\\\":true}}\"],false]");

            Assert.Contains("callback cb [{\"success\":true}]", session.Take());
        }

        [Fact]
        public void HelperWithoutSwitchesExitsWith1001()
        {
            // Only the type and command switches are given, with no file or output folder.
            using (var helper = SubProcessFactory.Create(new[] { "--type=ow-helper", "--command=OWHelperCommandType_7zExtract" }))
            {
                Assert.Equal(1001, helper.Run());
            }
        }
    }
}
