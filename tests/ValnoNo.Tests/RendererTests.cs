/*
 * Drives the render process handler through Session and checks the output lines it prints: which
 * script globals each page gets, and how browser messages, content scripts, uncaught exceptions
 * and frame releases reach the page. Each test opens browsers with fresh ids. The handler instance
 * and the registries read here (_whitelistedtopLevelDomains, s_BrowserInfo) are static, so
 * settings made by one test stay for later ones in the same process. Lines starting "send" are
 * messages to the browser process, "callback" are calls into page callbacks, "js" is injected
 * script and "exception" is a page error.
 */
using System.IO;
using System.Linq;
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.Utils;
using Xunit;

namespace ValnoNo.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// Declared as a constant so that InlineData below can use it as an attribute argument.
        /// </summary>
        private const string kStoreUrl = "ixnevia-store://ojgnfnbjckbpfaciphphehonokbggjhpnnoafack/index.html";

        [Theory]
        [InlineData("ixnevia-extension://injectapp/index.html", "ixnevia")]
        [InlineData("ixnevia://settings/index.html", "ixnevia,ixneviaInternal,IxneviaExtensions")]
        [InlineData(kStoreUrl, "ixnevia,ixneviaInternal,IxneviaStore")]
        [InlineData("https://www.ixnevia.com/page", "ixnevia")]
        [InlineData("http://www.ixnevia.com/page", "")]
        [InlineData("https://www.ixnevia.com/ads/banner.html", "")]
        [InlineData("https://games.ixnevia.io/data.json", "ixnevia")]
        [InlineData("https://unknown.example/", "")]
        [InlineData("about:blank", "")]
        public void PageGetsTheGlobalsOfItsUrl(string url, string expected)
        {
            // Open with no extra JSON creates the browser without an app uid, so only the URL
            // decides which globals the page gets.
            var session = new Session().Open(url);

            // The candidates are checked in a fixed order and joined with commas, so an expected
            // value of "" means the page got none of them. For example, the settings page gives
            // "ixnevia,ixneviaInternal,IxneviaExtensions".
            var present = new[] { "ixnevia", "ixneviaInternal", "IxneviaStore", "IxneviaExtensions" }.Where(g => session.Has(g));

            Assert.Equal(expected, string.Join(",", present));
            // Checked for every row, including pages that get no ixnevia globals at all.
            Assert.False((bool)session.Get("chrome.app.isInstalled"));
        }

        [Fact]
        public void LocalhostPagesGetTheApiOnceABrowserEnablesLocalhost()
        {
            // An earlier test may have enabled localhost for the process: start without it.
            OWCefRenderProcessHandler._whitelistedtopLevelDomains.Remove("localhost");
            // Both loopback names are removed because the set is static and a browser created with
            // enable-localhost in an earlier test would already have added them.
            OWCefRenderProcessHandler._whitelistedtopLevelDomains.Remove("127.0.0.1");
            // Before any browser enables localhost, a localhost page gets no ixnevia global.
            Assert.False(new Session().Open("http://localhost:8080/page.html").Has("ixnevia"));

            // Creating a browser whose extra JSON has "enable-localhost": true is enough to allow
            // localhost pages for every later browser in the process.
            Session.App("localhostapp", extra: ",\"enable-localhost\":true");

            // A subdomain of localhost on any port gets the API once localhost is allowed.
            Assert.True(new Session().Open("http://a.localhost:8080/page.html").Has("ixnevia"));
            // A host that only ends in the letters "localhost", with no dot before them, gets
            // nothing.
            Assert.False(new Session().Open("http://mylocalhost/page.html").Has("ixnevia"));
            // Even on an allowed localhost host, a .json document gets no API.
            Assert.False(new Session().Open("http://localhost:8080/data.json").Has("ixnevia"));
        }

        [Fact]
        public void BrowserExtraInfoGivesTheAppsFramesTheirPermissions()
        {
            // The allowed app has permissions and internal-api set to 1. The refused app keeps the
            // defaults of 0. The extra keys set the runtime folder, window name and main-window
            // flag that the later asserts read back.
            var allowed = Session.App("permittedapp", permissions: 1, internalApi: 1,
                extra: ",\"ow-runtime-dir\":\"/opt/rt\",\"window-name\":\"main\",\"is-main-window\":true");
            // The subframe id embeds the browser id so that it stays unique in the handler's
            // static frame maps. Loading it with isMain false checks that a subframe inherits its
            // browser's extra info.
            allowed.Host.Load(allowed.BrowserId, "sub" + allowed.BrowserId, "ixnevia-extension://permittedapp/sub.html", false, "sub");
            var refused = Session.App("refusedapp");
            refused.Host.Load(refused.BrowserId, "sub" + refused.BrowserId, "ixnevia-extension://refusedapp/sub.html", false, "sub");

            Assert.True(allowed.Has("ixneviaInternal", "sub" + allowed.BrowserId));
            Assert.False(refused.Has("ixneviaInternal", "sub" + refused.BrowserId));
            Assert.Equal("/opt/rt", (string)allowed.Get("ixnevia.io.ixneviaRuntimeFolder"));
            // The call passes a callback in its arguments, so the only way it can fail here is the
            // permission check. The allowed frame prints no exception line.
            Assert.DoesNotContain(allowed.Call("ixnevia.io.exist", "[\"/\",{\"$fn\":\"cb\"}]", "sub" + allowed.BrowserId), l => l.StartsWith("exception"));
            Assert.Contains(refused.Call("ixnevia.io.exist", "[\"/\",{\"$fn\":\"cb\"}]", "sub" + refused.BrowserId),
                l => l.StartsWith("exception") && l.Contains("requires the |Io| permission"));
            // The browser registry keeps the window name and main-window flag from the browser's
            // extra info.
            Assert.Contains(OWCefRenderProcessHandler.s_BrowserInfo.Browsers, b => b.Browser.Identifier == allowed.BrowserId && b.Name == "main" && b.IsMainWindow);
        }

        [Fact]
        public void ListenersAreAnnouncedAndReceiveInvokedEvents()
        {
            var session = Session.App("eventsapp");
            const string kEvent = "ixnevia.teamspeak.onClientEvent";

            // The "$fn" object becomes a page function named listener, and adding it sends
            // EventListenerAdded with the event name, the frame id and an empty string.
            var added = session.Call(kEvent + ".addListener", "[{\"$fn\":\"listener\"}]");
            // Argument strings carry type prefixes: "S_" is unwrapped to a string and "O_" is
            // parsed as JSON into an object. Numbers and booleans pass through unchanged, so the
            // listener gets ["text",{"a":1},5,true].
            session.Host.Message(session.BrowserId, session.Frame, "InvokeEvent", $"[\"{kEvent}\",[\"S_text\",\"O_{{\\\"a\\\":1}}\",5,true]]");
            // Call already took the add output, so this holds only what the invoke printed.
            var invoked = session.Take();
            var removed = session.Call(kEvent + ".removeListener", "[{\"$fn\":\"listener\"}]");
            // This second invoke comes after removal and must print nothing, which the final
            // Assert.Empty checks.
            session.Host.Message(session.BrowserId, session.Frame, "InvokeEvent", $"[\"{kEvent}\",[\"S_again\"]]");

            Assert.Contains($"send EventListenerAdded [\"{kEvent}\",\"{session.Frame}\",\"\"]", added);
            Assert.Equal(new[] { "callback listener [\"text\",{\"a\":1},5,true]" }, invoked);
            Assert.Contains($"send EventListenerRemoved [\"{kEvent}\",\"{session.Frame}\",\"\"]", removed);
            Assert.Empty(session.Take());
        }

        [Fact]
        public void BrowserMessagesReachThePage()
        {
            var session = Session.App("messagesapp");
            // A second frame whose name is "named", the target of the second ExecuteJavascript
            // message.
            session.Host.Load(session.BrowserId, "named" + session.BrowserId, "ixnevia-extension://messagesapp/sub.html", false, "named");
            void Message(string name, string args) => session.Host.Message(session.BrowserId, session.Frame, name, args);

            // A null frame name runs the script in the frame the message was sent to.
            Message("ExecuteJavascript", "[\"run(1)\",null]");
            Message("ExecuteJavascript", "[\"run(2)\",\"named\"]");
            // No frame has this name, so nothing runs and nothing is printed. That is why only
            // three lines come out in all.
            Message("ExecuteJavascript", "[\"run(3)\",\"missing\"]");
            // Only the start and the end of this send line are checked: the handler puts its own
            // value before the 3 it was given.
            Message("NewBrowserTab", "[3]");
            // GetCurrentUser, MediaCallback, XForwardResult and SetCustomMethod print nothing.
            // They only set values at page paths, which the Get and Has asserts read afterwards.
            Message("GetCurrentUser", "[\"ixnevia.profile.user\",\"O_{\\\"name\\\":\\\"bob\\\"}\"]");
            Message("MediaCallback", "[\"ixnevia.media.last\",\"S_frame\"]");
            Message("XForwardResult", "[\"forwarded.result\"]");
            Message("SetCustomMethod", "[\"ixnevia.profile.custom\"]");
            var lines = session.Take();

            Assert.Equal($"js {session.Frame} \"run(1)\"", lines[0]);
            Assert.Equal($"js named{session.BrowserId} \"run(2)\"", lines[1]);
            Assert.StartsWith("send NewBrowserTab [", lines[2]);
            Assert.EndsWith(",3]", lines[2]);
            Assert.Equal(3, lines.Length);
            Assert.Equal("bob", (string)session.Get("ixnevia.profile.user.name"));
            Assert.Equal("frame", (string)session.Get("ixnevia.media.last"));
            Assert.True(session.Has("forwarded.result"));
            // The custom method forwards its arguments as InvokeFunction, encoding "a" as "S_a"
            // and the callback as a numeric id. The regex rewrites that id to 1 so the match does
            // not depend on how many callbacks came before.
            Assert.Contains("send InvokeFunction [\"ixnevia.profile.custom\",[\"S_a\",1],\"\"]", session.Call("ixnevia.profile.custom", "[\"a\",{\"$fn\":\"cb\"}]").Select(l => System.Text.RegularExpressions.Regex.Replace(l, ",\\d+\\]", ",1]")));
        }

        [Fact]
        public void BrowserMessagesUpdateSettingsWindowsAndPermissions()
        {
            var session = Session.App("settingsapp");
            void Message(string name, string args) => session.Host.Message(session.BrowserId, session.Frame, name, args);

            // Sends ChangedExternalBrowserDetails and records a frame named "newwindow" in the
            // static browser info.
            Message("InitializeNewWindow", "[\"app\",\"newwindow\",false,1,0,\"ixnevia-extension://settingsapp/w.html\",\"fav\",false]");
            var sent = session.Take();
            // The entry with a URL maps to that URL; the entry without one is stored with a null
            // value.
            Message("SetSettings", "[[[\"dynamicone\",\"http://icon\"],[\"dynamictwo\"]]]");
            // This permission is granted to an app that has no page yet.
            Message("UpdateHostedAppPermission", "[\"laterapp\",true,1]");
            // The message applies only when its first argument equals RendererExtensionUtils.UID,
            // so the test passes that value.
            Message("UpdateExtensionMediaFolder", $"[\"{RendererExtensionUtils.UID}\",\"/videos/new\",\"/shots/new\"]");
            // The later app page is opened with no extra JSON and not as the main frame. It still
            // gets ixneviaInternal because the permission message above registered its uid.
            var later = new Session().Open("ixnevia-extension://laterapp/index.html", null, false);

            Assert.Single(sent, l => l.StartsWith("send ChangedExternalBrowserDetails [") && l.EndsWith(",\"newwindow\",\"ixnevia-extension://settingsapp/w.html\",\"fav\"]"));
            Assert.Contains(OWCefRenderProcessHandler.s_BrowserInfo.Frames, f => f.Name == "newwindow");
            Assert.Equal("http://icon", OWCefRenderProcessHandler.s_BrowserInfo.DynamicApisToInject["dynamicone"]);
            Assert.Null(OWCefRenderProcessHandler.s_BrowserInfo.DynamicApisToInject["dynamictwo"]);
            Assert.True(later.Has("ixneviaInternal"));
            Assert.Equal("/videos/new", RendererExtensionUtils.VideoFolder);
        }

        [Fact]
        public void ContentScriptsReachMatchingFramesNowAndOnLaterLoads()
        {
            // The folder has a fixed name and CreateDirectory does not fail if it already exists,
            // so reruns overwrite the same two files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnono-scripts")).FullName;
            File.WriteAllText(Path.Combine(folder, "style.css"), "p { content: \"x\"; }\n");
            File.WriteAllText(Path.Combine(folder, "script.js"), "run();");
            // Backslashes are doubled so that Windows paths stay valid inside the JSON string
            // built below.
            var css = Path.Combine(folder, "style.css").Replace("\\", "\\\\");
            var js = Path.Combine(folder, "script.js").Replace("\\", "\\\\");
            var session = new Session().Open("https://scripted.example/page");

            // Maps a wildcard URL pattern to a list of CSS files and a list of JS files. The
            // current frame already matches, so both are injected at once.
            session.Host.Message(session.BrowserId, session.Frame, "SetMatchesContentScript", $"[{{\"*scripted.example*\":[[\"{css}\"],[\"{js}\"]]}}]");
            var now = session.Take();
            session.Host.Load(session.BrowserId, session.Frame, "https://scripted.example/other", true, "main");
            var later = session.Take();
            session.Host.Load(session.BrowserId, session.Frame, "https://other.example/", true, "main");

            Assert.Equal(2, now.Length);
            // The CSS comes out inside generated script text. Its quotes are escaped and its
            // trailing newline has become a space.
            Assert.Contains("p { content: \\\\\\\"x\\\\\\\"; } ", now[0]);
            Assert.Equal($"js {session.Frame} \"run();\"", now[1]);
            // Loading another matching URL into the main frame injects the same two lines again.
            Assert.Equal(now, later);
            // After the load of other.example, which does not match the pattern, nothing is
            // injected.
            Assert.Empty(session.Take());
        }

        [Fact]
        public void UncaughtExceptionsReachTheirListeners()
        {
            var session = Session.App("throwingapp");
            session.Call("ixnevia.extensions.onUncaughtException.addListener", "[{\"$fn\":\"onError\"}]");

            // Throw raises an uncaught error with a message, a function name and a script name.
            // The listener gets these first, and further arguments are not checked.
            session.Host.Throw(session.Frame, "boom", "run", "app.js");

            Assert.Contains(session.Take(), l => l.StartsWith("callback onError [\"boom\",\"run\",\"app.js\","));
        }

        [Fact]
        public void ReleasedSubframeIsReportedOnceAndLosesItsCallbacks()
        {
            var session = Session.App("releaseapp");
            var sub = "sub" + session.BrowserId;
            session.Host.Load(session.BrowserId, sub, "ixnevia-extension://releaseapp/sub.html", false, "sub");
            var call = session.Call("ixnevia.teamspeak.getBookmarkList", "[{\"$fn\":\"cb\"}]", sub);
            // The first element of InvokeFunction's second array is the numeric id that stands for
            // cb.
            var callbackId = (int)Session.Json(call.Single(l => l.StartsWith("send InvokeFunction ")), "send InvokeFunction ")[1][0];

            // Releasing the subframe sends IframeReleased with its id and URL and drops its
            // handler.
            session.Host.Release(sub);
            var released = session.Take();
            // An answer to the released frame's callback now finds no callback and prints nothing.
            session.Host.Message(session.BrowserId, session.Frame, "AsyncInvokeFunction", $"[{callbackId},[\"S_late\"],false]");
            session.Host.Release(session.Frame);
            session.Host.Destroy(session.BrowserId);

            // Exactly one line is expected, so the release is reported only once.
            Assert.Equal(new[] { $"send IframeReleased [\"{sub}\",\"ixnevia-extension://releaseapp/sub.html\"]" }, released);
            Assert.False(OWCefRenderProcessHandler.Instance.m_HandlersByFrameId.ContainsKey(sub));
            // Releasing the main frame and destroying the browser also print nothing.
            Assert.Empty(session.Take());
        }
    }
}
