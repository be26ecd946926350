/*
 * Injects content scripts (CSS and JavaScript files read from disk) into CEF frames, driven by two
 * process messages kept on the shared BrowserInfo state. The matches message holds a dictionary
 * whose wildcard URL keys map to a pair of CSS and JS path lists. The window message holds those
 * two lists directly and applies only to frames whose URL starts with the extension prefix. The
 * Set methods store a copy of an incoming message, then re-apply it to each tracked browser's main
 * frame. Both paths end in ApplyContentScript(frame, message), which reads each file and executes
 * it in the frame.
 */
using System;
using System.IO;
using Xilium.CefGlue;
using System.Text.RegularExpressions;
using System.Linq;
using CEFBrowserProcess.Common;

namespace CEFBrowserProcess.CEF
{
    internal sealed class ContentScriptHelpers
    {
        /// <summary>
        /// Shared state owned by the render process handler; both stored messages live there, so
        /// replacing one in a Set method changes what every later check and apply sees.
        /// </summary>
        private static BrowserAdditionalInfo BrowserInfo
        {
            get
            {
                return OWCefRenderProcessHandler.s_BrowserInfo;
            }
        }
        #region public methods

        /// <summary>
        /// Any exception, for example from a message whose first argument is not a dictionary, is
        /// swallowed and reported as false.
        /// </summary>
        internal static bool ShouldApplyContentScripts(CefFrame i_Frame)
        {
            try
            {
                return ShouldApplyMatchesContentScript(i_Frame, BrowserInfo.MatchesContextScriptMessage) || 
                ShouldApplyWindowContentScript(i_Frame, BrowserInfo.WindowsContextScriptMessage);
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Matches scripts run before window scripts, so a frame qualifying for both gets the
        /// matches CSS/JS first; each step logs its own errors, and the outer catch hides anything
        /// else.
        /// </summary>
        internal static void ApplyContentScript(CefBrowser browser, CefFrame frame)
        {
           try
           {
                ApplyMatchesContentScript(browser, frame, BrowserInfo.MatchesContextScriptMessage);
                ApplyWindowContentScript(browser, frame, BrowserInfo.WindowsContextScriptMessage);
           }
           catch
           {

           }
           
        }

        /// <summary>
        /// Only argument 0 of the message is read, and only its keys are tested; a null message or
        /// a null frame URL gives false.
        /// </summary>
        internal static bool ShouldApplyMatchesContentScript(CefFrame frame, CefProcessMessage i_MatchesContextScriptMessage)
        {
            if (i_MatchesContextScriptMessage != null && frame.Url != null)
            {
                CefListValue matches = i_MatchesContextScriptMessage.Arguments;
                CefDictionaryValue dictionary = matches.GetDictionary(0);
                bool anyMatches = dictionary.GetKeys().Any(key => UrlMatches(frame, key));
                dictionary.Dispose();
                matches.Dispose();
                return anyMatches;
            }
            return false;
        }

        internal static bool UrlMatches(CefFrame i_Frame, string i_Key)
        {
            Regex regex = new Regex(Regex.Escape(i_Key.ToLower()).Replace("\\*", ".*"));
            return regex.Match((i_Frame.Url).ToLower()).Success;
        }

        internal static bool ShouldApplyWindowContentScript(CefFrame i_Frame, CefProcessMessage i_WindowsContextScriptMessage)
        {
            // The prefix test is case-sensitive, unlike the lowercased wildcard matching above.
            if (i_WindowsContextScriptMessage != null && i_Frame.Url != null && i_Frame.Url.StartsWith("ixnevia-extension"))
            {
                return true;
            }
            return false;
        }

        internal static void ApplyMatchesContentScript(CefBrowser browser, CefFrame frame, CefProcessMessage message)
        {
            try
            {
                // The dictionary is scanned twice: once here to decide, and again below to find
                // which key matched.
                if (ShouldApplyMatchesContentScript(frame, message))
                {
                    using (CefListValue matches = message.Arguments)
                    {
                        // A new message carries only the selected lists, in the same shape the
                        // shared injector expects: index 0 CSS paths, index 1 JS paths.
                        using (CefProcessMessage clonedMessage = CefProcessMessage.Create("dummy"))
                        {
                            using (CefListValue clonedArguments = clonedMessage.Arguments)
                            { 
                                string extentionFolder = "";
                                using (CefDictionaryValue dictionary = matches.GetDictionary(0)) // keys are the extention folder paths
                                {
                                    // The first matching key in the dictionary's key order wins;
                                    // scripts under any later matching key are not applied.
                                    foreach (string key in dictionary.GetKeys())
                                    {
                                        if (UrlMatches(frame, key))
                                        {
                                            extentionFolder = key;
                                            break;
                                        }
                                    }
                                    // No key matched this frame, so nothing is injected.
                                    if (string.IsNullOrEmpty(extentionFolder))
                                    {
                                        return;
                                    }
                                    using (CefListValue first = dictionary.GetList(extentionFolder)) // in this list, first cell is css list, second is js list
                                    {
                                        using (CefListValue cssFilesList = first.GetList(0))
                                        {
                                            clonedArguments.SetList(0, cssFilesList);
                                        }
                                        using (CefListValue jsFilesList = first.GetList(1))
                                        {
                                         clonedArguments.SetList(1, jsFilesList);
                                        }
                                        ApplyContentScript(frame, clonedMessage);
                                    }
                                }  
                            }                
                        }
                    } 
                }
            }
            catch (Exception e)
            {
                // Errors are logged with the frame URL and not rethrown, so one failing frame does
                // not stop callers looping over browsers.
                RendererLogger.Instance.Error("apply match content script error '" + frame.Url + "' ", e);
            }
        }

        internal static void ApplyWindowContentScript(CefBrowser browser, CefFrame frame, CefProcessMessage message)
        {
            try
            {
                if (ShouldApplyWindowContentScript(frame, message))
                {
                    ApplyContentScript(frame, message);
                }
            }
            catch (Exception e)
            {
                RendererLogger.Instance.Error("apply window content script error '" + frame.Url + "' ", e);
            }
               
        }

        /// <summary>
        /// The previously stored message is disposed before being replaced by a copy of the
        /// incoming one.
        /// </summary>
        internal static void SetMatchesContentScript(CefBrowser brwoser, CefProcessMessage message)
        {
            BrowserInfo.MatchesContextScriptMessage?.Dispose();
            BrowserInfo.MatchesContextScriptMessage = message.Copy();
            // Applies the new dictionary right away to the main frame of each already tracked
            // browser; child frames are not visited here.
            ApplyMatchesContentScriptExistingBrowsers();
        }

        internal static void SetWindowContentScript(CefBrowser brwoser, CefProcessMessage message)
        {
            BrowserInfo.WindowsContextScriptMessage?.Dispose();
            BrowserInfo.WindowsContextScriptMessage = message.Copy();
            ApplyWindowScriptsForExistingBrowsers();
        }

        /// <summary>
        /// Each file is read and executed in its own try, so an unreadable or failing file is
        /// logged and the remaining files still run. A null frame returns without doing anything.
        /// </summary>
        internal static void ApplyContentScript(CefFrame frame, CefProcessMessage message)
        {
            // Placeholder so the outer catch can still log something if reading the frame URL
            // throws.
            string frameUrl = "unknown frame";
            try
            {
                if (frame == null)
                {
                    return;
                }
                frameUrl = frame.Url;
                using (CefListValue listValue = message.Arguments)
                {
                    using (CefListValue cssFiles = listValue.GetList(0))
                    {
                        for (int i = 0; i < cssFiles.Count; ++i)
                        {
                            string path = cssFiles.GetString(i);
                            try
                            {
                                // The CSS is escaped into a double-quoted JS string: backslashes
                                // are doubled first so later escapes are not doubled again, then
                                // quotes are escaped and CR/LF become spaces. The injected script
                                // checks every 1000 ms and re-appends the style element if it is
                                // not a child of body, so it returns after the page replaces or
                                // clears body. Doubled braces are format escapes for literal
                                // braces.
                                string js = string.Format(
                                    " var owCss = document.createElement(\"style\");\r\n" +
                                    "                                                    owCss.type = \"text/css\";\r\n" +
                                    "                                                    owCss.innerHTML = \"{0}\";\r\n" +
                                    "                                                    setInterval(function() {{ if (owCss.parentNode != document.body) {{ document.body.appendChild(owCss); }} }}, 1000);",
                                    File.ReadAllText(path).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " "));
                                frame.ExecuteJavaScript(js, null, 0);
                            }
                            catch (Exception e)
                            {
                                RendererLogger.Instance.Error("ApplyContentScript css error '" + frameUrl + "': " + path, e);
                            }

                        }
                        using (CefListValue jsFiles = listValue.GetList(1))
                        {
                            for (int i = 0; i < jsFiles.Count; ++i)
                            {
                                string path = jsFiles.GetString(i);
                                try
                                {
                                    frame.ExecuteJavaScript(File.ReadAllText(path), null, 0);
                                }
                                catch (Exception e)
                                {
                                    RendererLogger.Instance.Error("ApplyContentScript error '" + frameUrl + "' : " + path, e);
                                }

                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                RendererLogger.Instance.Error("ApplyContentScript error '" + frameUrl + "'", e);
            }
        }

        #endregion

        #region private methods
            
        /// <summary>
        /// Uses the currently stored window message for each tracked browser's main frame. The
        /// whole loop shares one try, so an exception outside ApplyWindowContentScript, such as
        /// from GetMainFrame, silently stops the remaining browsers.
        /// </summary>
        private static void ApplyWindowScriptsForExistingBrowsers()
        {
            try
            {
                foreach (BrowserAdditionalInfo.CEFBrowserInfo i_BrowserInfo in BrowserInfo.Browsers)
                {
                    using (CefFrame mainFrame = i_BrowserInfo.Browser.GetMainFrame())
                    {
                        if (mainFrame == null)
                        {
                            continue;
                        }
                        ApplyWindowContentScript(i_BrowserInfo.Browser, mainFrame, BrowserInfo.WindowsContextScriptMessage);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Same loop for the matches dictionary; per-frame errors are logged inside
        /// ApplyMatchesContentScript, while any other exception ends the loop without logging.
        /// </summary>
        private static void ApplyMatchesContentScriptExistingBrowsers()
        {
            try
            {
                foreach (BrowserAdditionalInfo.CEFBrowserInfo i_BrowserInfo in BrowserInfo.Browsers)
                {
                    using (CefFrame mainFrame = i_BrowserInfo.Browser.GetMainFrame())
                    {
                        if (mainFrame == null)
                        {
                            continue;
                        }
                        ApplyMatchesContentScript(i_BrowserInfo.Browser, mainFrame, BrowserInfo.MatchesContextScriptMessage);
                    }
                }
            }
            catch
            {

            }
        }
        #endregion
    }
}
