/*
 * Tests that a browser calling ixnevia.windows.getMainWindow receives the global of whichever
 * browser's extra info marks it as the main window. Each test resets the shared static main-window
 * record before opening browsers, then uses SetCustomMethod to give the main window a mark that
 * the expected result contains.
 */
using CEFBrowserProcess.CEF;
using Xunit;

namespace ValnoNo.Tests
{
    public class WindowsTests
    {
        /// <summary>
        /// Fragment appended to a browser's extra info so the render process records that browser
        /// as the main window.
        /// </summary>
        private const string MainWindow = ",\"is-main-window\":true";
        private const string MainMark = "return {\"chrome\":{\"app\":{\"isInstalled\":false,\"mainMark\":\"function mainMark\"}}}";

        /// <summary>
        /// Starts with no main window held and opens the main window's app page, marked so that its global can be told apart.
        /// </summary>
        private static Session OpenMainWindow(string i_Uid)
        {
            // The record is static and shared by every test, so it is cleared first to keep
            // earlier tests from leaking in.
            OWCefRenderProcessHandler.s_BrowserInfo.MainWindow = null;
            var main = Session.App(i_Uid, extra: MainWindow);
            main.Host.Message(main.BrowserId, main.Frame, "SetCustomMethod", "[\"chrome.app.mainMark\"]");
            return main;
        }

        [Fact]
        public void GetMainWindowGivesTheMainWindowsGlobalToAnotherBrowser()
        {
            OpenMainWindow("windowsapp");
            var other = Session.App("windowsapp");

            Assert.Equal(new[] { MainMark }, other.Call("ixnevia.windows.getMainWindow"));
        }

        [Fact]
        public void TheMainWindowIsTheBrowserWhoseExtraInfoSaysSo()
        {
            OWCefRenderProcessHandler.s_BrowserInfo.MainWindow = null;
            // Opened first but flagged false, so opening order alone must not make it the main
            // window.
            var first = Session.App("windowsfirstapp", extra: ",\"is-main-window\":false");
            var main = Session.App("windowsfirstapp", extra: MainWindow);
            main.Host.Message(main.BrowserId, main.Frame, "SetCustomMethod", "[\"chrome.app.mainMark\"]");

            Assert.Equal(new[] { MainMark }, first.Call("ixnevia.windows.getMainWindow"));
        }

        [Fact]
        public void ReleasingAnIframeOfTheMainWindowKeepsIt()
        {
            var main = OpenMainWindow("windowsframeapp");
            // Loads a sub-frame inside the main window so that it can be released separately
            // below.
            main.Host.Load(main.BrowserId, "sub" + main.BrowserId, "ixnevia-extension://windowsframeapp/frame.html", false, "sub");
            var other = Session.App("windowsframeapp");
            // Only the frame is released, so the main window's record must survive it.
            main.Host.Release("sub" + main.BrowserId);

            Assert.Contains(MainMark, other.Call("ixnevia.windows.getMainWindow"));
        }
    }
}
