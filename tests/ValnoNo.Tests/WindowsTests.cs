using CEFBrowserProcess.CEF;
using Xunit;

namespace ValnoNo.Tests
{
    public class WindowsTests
    {
        [Fact]
        public void GetMainWindowGivesTheMainWindowsGlobalToAnotherBrowser()
        {
            // The first main frame while none is held becomes the main window: start with none.
            OWCefRenderProcessHandler.s_BrowserInfo.MainWindow = null;
            var main = Session.App("windowsapp");
            main.Host.Message(main.BrowserId, main.Frame, "SetCustomMethod", "[\"chrome.app.mainMark\"]");
            var other = Session.App("windowsapp");

            Assert.Equal(new[] { "return {\"chrome\":{\"app\":{\"isInstalled\":false,\"mainMark\":\"function mainMark\"}}}" },
                other.Call("ixnevia.windows.getMainWindow"));
        }
    }
}
