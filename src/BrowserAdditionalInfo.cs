/*
 * Holds per-process state shared by the browser process code: sets of frame and browser records, a
 * map of scripts to inject, two cached process messages, folder and app settings, and a handle to
 * the main window's V8 object. The lock object in Sync is created once in the constructor and
 * cannot be replaced from outside the class. Dispose empties both sets and disposes the two cached
 * messages, leaving all other fields as they are.
 */
using System;
using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess
{
    public class BrowserAdditionalInfo : IDisposable
    {
        public class FrameInfo
        {
            public string Name { get; set; }

            public string Url { get; set; }

            public int BrowserId { get; set; }
        }

        public class CEFBrowserInfo
        {
            public CefBrowser Browser;

            public string Name;
            public bool IsMainWindow;
        }
        
        /// <summary>
        /// FrameInfo and CEFBrowserInfo do not override Equals or GetHashCode, so these sets
        /// compare by reference, and two records with identical values are both kept.
        /// </summary>
        public HashSet<FrameInfo> Frames = new HashSet<FrameInfo>();
        public HashSet<CEFBrowserInfo> Browsers = new HashSet<CEFBrowserInfo>();

        public Dictionary<string, string> DynamicApisToInject = new Dictionary<string, string>();

        public class IdentifiedWindow
        {
            public CefV8Value Object { get; set; }

            public int Identifier { get; set; }
        }

        /// <summary>
        /// These messages belong to this object: Dispose disposes them and sets them back to null.
        /// </summary>
        public CefProcessMessage WindowsContextScriptMessage = null;
        public CefProcessMessage MatchesContextScriptMessage = null;

        public object Sync { get; private set; }

        public string AppName { get; set; }
        public string IxneviaRuntimeFolder { get; set; }
        public string IxneviaRuntimeFolderWithVersion { get; set; }
        public string ObsInstallationFolder { get; set; }

        public bool ShouldInjectInternal { get; set; }

        public IdentifiedWindow MainWindow { get; set; }

        public BrowserAdditionalInfo()
        {
            this.Sync = new object();
        }

        public void Dispose()
        {
            Frames.Clear();
            Browsers.Clear();
            // The null-conditional call lets Dispose run when a message was never set, and nulling
            // afterwards makes a repeated Dispose skip it.
            WindowsContextScriptMessage?.Dispose();
            WindowsContextScriptMessage = null;

            MatchesContextScriptMessage?.Dispose();
            MatchesContextScriptMessage = null;
        }
    }
}
