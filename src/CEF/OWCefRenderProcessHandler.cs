/*
 * Handles CEF's render-process callbacks through one lazily created singleton. When a browser is
 * created, the extra-info dictionary supplies runtime folders, the user id and permissions, and
 * the browser is then registered. When a context is created, each frame either has the API object
 * and content scripts injected or only gets a `window.chrome` patch. When a context is released,
 * the frame's accessors, handlers and main-window reference are dropped, and other browsers are
 * notified. Most state lives in static collections plus an instance map of handlers keyed by frame
 * identifier, and a frame must be set up in `OnContextCreated` before handlers or callbacks can
 * attach to it.
 */
using CEFBrowserProcess.CEF.MessageHandlers;
using CEFBrowserProcess.Common;
using CEFBrowserProcess.SubProcess;
using CEFBrowserProcess.Utils;
using CEFBrowserProcess.V8;
using IxneVia.BL.Interfaces.ODKv2;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Utils;
using Ixnevia.Cef.Common;
using Ixnevia.Cef.Common.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF
{
    public class OWCefRenderProcessHandler : CefRenderProcessHandler
    {
        /// <summary>
        /// Fixed key into `s_BrowserToPermissions`. `GetFramePermissions` looks it up for main
        /// frames and for sub-frames that have no per-URL grant, instead of using a real browser
        /// id.
        /// </summary>
        public const int kHardCodedBrowserPermissionsId = 0;

        internal static BrowserAdditionalInfo s_BrowserInfo = new BrowserAdditionalInfo();
        /// <summary>
        /// Maps a browser identifier to the frame identifiers that have already had APIs injected.
        /// `InjectApis` injects only for ids not yet in the set, and `OnContextReleased` removes
        /// the id so a new context in that frame is injected again.
        /// </summary>
        internal static Dictionary<int, HashSet<string>> s_BrowserIdsToFrameIdLists = new Dictionary<int, HashSet<string>>();
        internal static Dictionary<int, Permissions> s_BrowserToPermissions = new Dictionary<int, Permissions>();
        /// <summary>
        /// Object accessors grouped by frame identifier. `AddAccessor` appends to a frame's list,
        /// and context release clears each accessor and drops the list so its managed references
        /// can be collected.
        /// </summary>
        internal static Dictionary<string, List<GenericCefObjectAccessor>> accessors_ = new Dictionary<string, List<GenericCefObjectAccessor>>();

        /// <summary>
        /// One `Handlers` entry per injected frame, created by `ensureFrameHandlers`.
        /// `AddFunctionHandler`, `AddEventFunctionHanlder` and `setFunctionCallback` silently do
        /// nothing for a frame with no entry.
        /// </summary>
        internal Dictionary<string, Handlers> m_HandlersByFrameId = new Dictionary<string, Handlers>();
        /// <summary>
        /// Host names for which `ShouldInjectApi` injects into non-JSON pages, matching the name
        /// itself and its subdomains. Here it is only filled with loopback names.
        /// </summary>
        internal static HashSet<string> _whitelistedtopLevelDomains = new HashSet<string>();
        // blackListed urls under whitelisted websites
        internal static List<string> _blacklistedurls = new List<string> { "content.ixnevia.com/ads", "www.ixnevia.com/ads" };
        private static readonly Lazy<OWCefRenderProcessHandler> _instance = new Lazy<OWCefRenderProcessHandler>(() => new OWCefRenderProcessHandler());

        private SelrobexApi _ixneviaApi;
        private RendererMessagesHandler _messagesRouter;
        private DateTime _lastGC = DateTime.Now;

        /// <summary>
        /// Set after the feature string has been parsed, so browsers created later skip reparsing
        /// it.
        /// </summary>
        private bool didPaeseFeatures = false;

        /// <summary>
        /// V8 global object of the main window's main frame, or null while no main window is held.
        /// </summary>
        internal CefV8Value MainBrowserWindow => s_BrowserInfo.MainWindow?.Object;
        public static bool s_ShouldInjectInternal { get; set; }

        #region constructors
        /// <summary>
        /// The API object is built first because the message router takes it as a dependency; both
        /// also receive this handler.
        /// </summary>
        private OWCefRenderProcessHandler()
        {
            _ixneviaApi = new SelrobexApi(this);
            _messagesRouter = new RendererMessagesHandler(this, _ixneviaApi);
        }

        public static OWCefRenderProcessHandler Instance => _instance.Value;

        #endregion

        #region CefRenderProcessHandler events
        /// <summary>
        /// Without extra info, the browser is only registered, unnamed and not marked as main. With
        /// extra info, a "uid" key unlocks the app id, permissions and folder settings.
        /// "permissions" and "internal-api" are read without a `HasKey` check, so they must be
        /// present whenever "uid" is. The window name and main flag stay null and false when "uid"
        /// is missing.
        /// </summary>
        protected override void OnBrowserCreated(CefBrowser browser, CefDictionaryValue extraInfo)
        {
            base.OnBrowserCreated(browser, extraInfo);

            if (extraInfo == null)
            {
                EnsureBrowserAdded(browser);
            }
            else
            {
                string windowName = null;
                var isMain = false;
                // Runs whether or not "uid" is present, but only the first successful parse takes
                // effect.
                ParseFeatures(extraInfo);

                if (extraInfo.HasKey("uid"))
                {
                    var uid = extraInfo.GetValue("uid").GetString();
                    var permissions = extraInfo.GetValue("permissions").GetInt();
                    var isInternalApi = extraInfo.GetValue("internal-api").GetInt();
                    if (extraInfo.HasKey("window-name"))
                    {
                        windowName = extraInfo.GetValue("window-name").GetString();
                    }
                    if (extraInfo.HasKey("is-main-window"))
                    {
                        isMain = extraInfo.GetValue("is-main-window").GetBool();
                    }

                    if (extraInfo.HasKey("ow-runtime-dir"))
                    {
                        var owFolderKeyName = "ow-runtime-dir";
                        var owFolder = extraInfo.GetValue(owFolderKeyName).GetString();
                        s_BrowserInfo.IxneviaRuntimeFolder = owFolder;
                    }

                    if (extraInfo.HasKey("ow-runtime-dir-with-version"))
                    {
                        var owFolder1KeyName = "ow-runtime-dir-with-version";
                        var owFolder1 = extraInfo.GetValue(owFolder1KeyName).GetString();
                        s_BrowserInfo.IxneviaRuntimeFolderWithVersion = owFolder1;
                    }

                    if (extraInfo.HasKey("obs-runtime-dir"))
                    {
                        var obsFolderKeyName = "obs-runtime-dir";
                        var obsFolder = extraInfo.GetValue(obsFolderKeyName).GetString();
                        s_BrowserInfo.ObsInstallationFolder = obsFolder;
                    }

                    // Only the key's presence matters; its value is not read. The added hosts are
                    // process-wide and are never removed here.
                    if(extraInfo.HasKey("enable-localhost"))
                    {
                        _whitelistedtopLevelDomains.Add("localhost");
                        _whitelistedtopLevelDomains.Add("127.0.0.1");
                    }

                    // Only the first browser that brings a non-empty uid sets the shared `UID` and
                    // folders. Later browsers leave them unchanged, yet still update the API
                    // object below with their own uid.
                    if (string.IsNullOrEmpty(RendererExtensionUtils.UID))
                    {
                        // save the uid and folders for all future browser cef instances
                        RendererExtensionUtils.UID = uid;
                        if (extraInfo.HasKey("appdata-folder"))
                        {
                            RendererExtensionUtils.AppDataFolder = extraInfo.GetValue("appdata-folder").GetString();
                        }
                        if (extraInfo.HasKey("video-folder"))
                        {
                            RendererExtensionUtils.VideoFolder = extraInfo.GetValue("video-folder").GetString();
                        }
                        if (extraInfo.HasKey("screenshot-folder"))
                        {
                            RendererExtensionUtils.ScreenshotFolder = extraInfo.GetValue("screenshot-folder").GetString();
                        }
                    }

                    // Any nonzero "internal-api" value counts as true, and the integer
                    // "permissions" value is cast straight to `Permissions`.
                    _ixneviaApi.UpdateHostedAppAPI(uid, isInternalApi != 0, (Permissions)permissions);
                }

                // A browser already listed (by `IsSame`) is not added twice, so a repeated create
                // call does not duplicate it.
                EnsureBrowserAdded(browser, windowName, isMain);
            }
        }

        /// <summary>
        /// Under the shared lock, this drops the browser's frame records (and any null entries),
        /// then removes its single browser entry. When the last browser is removed, the whole
        /// shared info object is disposed. Each removal has its own try block, so a failure in the
        /// first still lets the second run. If the browser is not listed, the method returns from
        /// inside the lock and the GC step at the end does not run.
        /// </summary>
        protected override void OnBrowserDestroyed(CefBrowser i_Browser)
        {
            lock (s_BrowserInfo.Sync)
            {
                try
                {
                    s_BrowserInfo.Frames.RemoveWhere(x => x == null || x.BrowserId == i_Browser.Identifier);
                }
                catch (Exception iEx)
                {
                    Program.logErrorToDisk($"OnBrowserDestroyed: remove frame excpetion {iEx}");
                }

                try
                {
                    var toRemove = s_BrowserInfo.Browsers.FirstOrDefault(x => x.Browser.IsSame(i_Browser));
                    // should remove only 1 browser
                    if (toRemove == null)
                    {
                        return;
                    }

                    s_BrowserInfo.Browsers.Remove(toRemove);
                    if (!s_BrowserInfo.Browsers.Any())
                    {
                        s_BrowserInfo.Dispose();
                    }
                }
                catch (Exception iEx)
                {
                    Program.logErrorToDisk($"OnBrowserDestroyed: remove browser {iEx}");
                }
            }

            GcCollect(true);
        }

        /// <summary>
        /// Undoes what `OnContextCreated` set up for the frame: the injected marker, accessors, API
        /// state, frame handlers and, for the owning browser's main frame, the main window object.
        /// Sub-frames that had handlers and a parseable URL cause an `IframeReleased` message to
        /// every browser. The CEF wrappers are disposed last, since the steps above still read the
        /// frame URL and identifiers.
        /// </summary>
        protected override void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            // Removing the id lets a later context in this frame count as a first-time injection
            // in `InjectApis`.
            getBrowserFrames(browser).Remove(frame.Identifier);

            // remove managed memory references in accessors to release memory
            List<GenericCefObjectAccessor> accessorsForThisFrame = null;
            var frameId = frame.Identifier;
            if (accessors_.TryGetValue(frameId, out accessorsForThisFrame) && accessorsForThisFrame != null)
            {
                foreach (var accessorForThisFrame in accessorsForThisFrame)
                {
                    accessorForThisFrame.Clear();
                }
                accessorsForThisFrame.Clear();
                accessors_.Remove(frameId);
            }

            _ixneviaApi.OnContextReleased(browser, frame, context);

            var usedApi = false;
            Handlers handler;
            if (m_HandlersByFrameId.TryGetValue(frame.Identifier, out handler))
            {
                // remove managed memory references to release memory
                handler.OnContextReleased(context);
                usedApi = true;
                m_HandlersByFrameId.Remove(frame.Identifier);
            }

            // Only sub-frames that had handlers report their release; main-frame cleanup is
            // handled below.
            if (usedApi && !frame.IsMain)
            {
                var url = frame.Url;
                if (CefRuntime.ParseUrl(url, out CefUrlParts parts) && parts != null)
                {
                    NotifyHostedFrameReleased(browser, frame, url);
                }
            }

            if (frame.IsMain)
            {
                // The identifier check ensures only the browser that owns the main window object
                // can clear it.
                if (s_BrowserInfo.MainWindow?.Identifier == browser.Identifier)
                {
                    DisposeMainWindowObject();
                }
            }
            CefFunc.OnContextReleased(context);

            frame.Dispose();
            browser.Dispose();
            context.Dispose();
            // When handlers were used, `async` is false, which takes `GcCollect`'s immediate
            // full-collect branch. Otherwise the throttled branch runs.
            GcCollect(!usedApi);
        }

        /// <summary>
        /// Disposes the held V8 global and clears the reference so `OnContextCreated` can install a
        /// new main window. If disposing throws, the references are still set to null.
        /// </summary>
        private void DisposeMainWindowObject()
        {
            try
            {
                if (s_BrowserInfo.MainWindow == null)
                {
                    return;
                }

                s_BrowserInfo.MainWindow.Object?.Dispose();
                s_BrowserInfo.MainWindow.Object = null;
                s_BrowserInfo.MainWindow = null;
            }
            catch
            { 
                s_BrowserInfo.MainWindow.Object = null;
                s_BrowserInfo.MainWindow = null;
            }
        }
        /// <summary>
        /// `IframeReleased` is sent first through the released frame itself, then through the main
        /// frame of every other registered browser. After that, `MemoryController` is asked to trim
        /// the working set and collect.
        /// </summary>
        private void NotifyHostedFrameReleased(CefBrowser browser, CefFrame frame, string url)
        {
            string frameId = frame.Identifier;
            SendIframeReleased(frame, frameId, url);

            // `return` inside the lambda only skips the current browser; the loop continues.
            s_BrowserInfo?.Browsers?.ForEach(b =>
            {
                // skip espicial frame if it's from the same browser, just sent it
                if (b.Browser.IsSame(browser))
                {
                    return;
                }
                // other browsers need to also recieve the message about the frame being released
                using var mainFrame = b.Browser?.GetMainFrame();
                SendIframeReleased(mainFrame, frameId, url);
            });
            MemoryController.ClearWorkingSetDelyAsync();
            MemoryController.PerformGCCollect(false);
        }
        /// <summary>
        /// Argument 0 is the frame id and argument 1 is the URL. A null frame sends nothing, and
        /// exceptions are swallowed so one failing browser does not stop the loop in the caller.
        /// </summary>
        private void SendIframeReleased(CefFrame frame, string frameId, string url)
        {
            try
            {
                if (frame == null)
                {
                    return;
                }

                using var msgNotifyIframeClose = MessagesFactory.CreateRendererMessage(Ixnevia.Cef.Common.Protocol.RendererMessage.IframeReleased);
                {
                    using var msgNotifyIframeCloseArguments = msgNotifyIframeClose.Arguments;
                    {
                        msgNotifyIframeCloseArguments.SetString(0, frameId);
                        msgNotifyIframeCloseArguments.SetString(1, url);
                        frame.SendProcessMessage(CefProcessId.Browser, msgNotifyIframeClose);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Frames eligible for neither the API nor content scripts only get the `chrome` patch.
        /// Otherwise, a main frame may be recorded in the frame list, the main-window browser's
        /// main frame may become the main window object, and then APIs and content scripts are
        /// applied. The `finally` block disposes the browser, frame and context wrappers on every
        /// path, including the early return.
        /// </summary>
        protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            try
            {
                // Computed first, so a frame rejected by `ShouldInjectApi` is still processed when
                // content scripts apply to it.
                var applyContentScripts = ContentScriptHelpers.ShouldApplyContentScripts(frame);
                if (!ShouldInjectApi(frame) && !applyContentScripts)
                {
                    using var global = context.GetGlobal();
                    InjectChrome(global);
                    return;
                }

                if (frame.IsMain)
                {
                    SetFrameNameIfAvailable(browser, frame, frame.Url);
                }

                // The main-frame context of the browser whose extra info says is-main-window
                // becomes the main window object while none is held. It keeps its own GetGlobal
                // reference, which stays valid after the context wrapper is disposed below.
                if (frame.IsMain && s_BrowserInfo.MainWindow == null && IsBrowserMainWindow(browser))
                {
                    // remove managed references to old instances because we will create a new one on main process 
                    DisposeMainWindowObject();
                    s_BrowserInfo.MainWindow = new BrowserAdditionalInfo.IdentifiedWindow { Object = context.GetGlobal(), Identifier = browser.Identifier };
                }

                // Runs even when only content scripts apply, so such frames also get handlers and
                // the API object's context setup.
                InjectApis(browser, frame, context);
                if (applyContentScripts)
                {
                    ContentScriptHelpers.ApplyContentScript(browser, frame);
                }
            }
            catch (Exception e)
            {
                RendererLogger.Instance.Error("OnContextCreated general error: " + frame.Url, e);
            }
            finally
            {
                try
                {
                    browser.Dispose();
                    frame.Dispose();
                    context.Dispose();
                }
                catch (Exception e)
                {
                    RendererLogger.Instance.Error("OnContextCreated dispose error: " + frame.Url, e);
                }
            }
        }

        /// <summary>
        /// The router returns true when it consumed the message. Otherwise the miss is logged with
        /// the main frame URL and base CEF handling decides the result; thrown exceptions are
        /// logged and also fall through to base.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            try
            {
                if (_messagesRouter.HandleCEFMessage(browser, frame, message))
                {
                    return true;
                }
                Program.logErrorToDisk($"unhandled browser message [{message.Name}]: {browser.GetMainFrame().Url}");
            }
            catch (Exception e)
            {
                Program.logErrorToDisk($"handled browser message [{message.Name}]: {browser.GetMainFrame()?.Url}: {e.Message}");
                Program.logExceptionToDisk(e);
            }

            return base.OnProcessMessageReceived(browser, frame, sourceProcess, message);
        }

        protected override void OnWebKitInitialized()
        {
            // API initialisation runs before base initialisation and before `JavascriptHelper`
            // registration.
            _ixneviaApi.Init();
            base.OnWebKitInitialized();
            JavascriptHelper.Register();
        }

        protected override void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
            // The exception is forwarded to the API event before the wrappers it reads from are
            // disposed below.
            InvokeUnUncaughtException(browser, frame, exception, stackTrace);
            try
            {
                browser.Dispose();
                frame.Dispose();
                context.Dispose();
                exception.Dispose();
                stackTrace.Dispose();
            }
            catch (Exception Ex)
            {
                Program.logErrorToDisk($"OnUncaughtException dispose error : {Ex.ToString()}");
            }

            base.OnUncaughtException(browser, frame, context, exception, stackTrace);
        }

        /// <summary>
        /// Counts async requests since the last immediate collect; reaching five forces an
        /// immediate one.
        /// </summary>
        int _asyncCounter = 0;
        /// <summary>
        /// Throttling example: async calls one to four only collect if more than ten seconds have
        /// passed since the last GC, and they trim the working set only while no main window is
        /// held. The fifth async call fails the `_asyncCounter &lt; 5` test, resets the counter and
        /// runs a full `GC.Collect`. A call with `async` false always goes straight to that branch.
        /// </summary>
        private void GcCollect(bool async = true)
        {
            _asyncCounter += async ? 1 : 0;
            if (async && _asyncCounter < 5)
            {
                if ((DateTime.Now - _lastGC).TotalSeconds > 10)
                {
                    _lastGC = DateTime.Now;
                    try
                    {
                        // The blocking argument is `!async`, which is false here because this
                        // branch only runs when `async` is true.
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, !async);
                    }
                    catch { }

                    if (s_BrowserInfo.MainWindow == null)
                    {
                        MemoryController.ClearWorkingSetDelyAsync();
                    }
                }
            }
            else
            {
                _asyncCounter = 0;

                _lastGC = DateTime.Now;
                try
                {
                    GC.Collect();
                }
                catch { }
            }
        }

        /// <summary>
        /// The `chrome` patch is applied on every context. Handler setup and the API object's
        /// context hook run only the first time this browser sees the frame id, until context
        /// release removes it. The frame's `Handlers` entry is created before the API call, so any
        /// handler or callback registration for the frame during that call is not dropped.
        /// </summary>
        private void InjectApis(CefBrowser i_Browser, CefFrame i_Frame, CefV8Context i_Context)
        {
            using var global = i_Context.GetGlobal();
            InjectChrome(global);
            var browserFrames = getBrowserFrames(i_Browser);
            var frameId = i_Frame.Identifier;

            bool isFirstTimeIframeInjected = !browserFrames.Contains(frameId);
            if (!isFirstTimeIframeInjected)
            {
                return;
            }

            browserFrames.Add(i_Frame.Identifier);
            ensureFrameHandlers(i_Frame);

            try
            {
                _ixneviaApi.OnContextCreated(i_Browser, i_Frame, i_Context);
            }
            catch (Exception Ex)
            {
                RendererLogger.Instance.Error($"InjectApis error ({i_Frame.Url})", Ex);
            }
        }

        /// <summary>
        /// Only pages that already expose `window.chrome` get `chrome.app` set to an object whose
        /// `isInstalled` is false. A null global, or a missing or undefined `chrome`, leaves the
        /// page untouched.
        /// </summary>
        private static void InjectChrome(CefV8Value global)
        {
            // injecting valnono indication
            if (global == null)
            {
                return;
            }
            using var chrome = global.GetValue("chrome");
            if (chrome == null || chrome.IsUndefined)
            {
                return;
            }
            // if we have chrome obj
            using var app = CefV8Value.CreateObject(null, null);
            using var t = CefV8Value.CreateBool(false);
            app.SetValue("isInstalled", t, CefV8PropertyAttribute.None);
            chrome.SetValue("app", app, CefV8PropertyAttribute.None);
        }

        /// <summary>
        /// Checks run in order on the lowercased URL, and the first match wins. A null frame or URL
        /// gives true, about:blank and about:srcdoc give false, the custom scheme prefixes give
        /// true, the two fixed https hosts give true unless blacklisted, and the fixed domains or
        /// their subdomains give true. Paths ending in .json then give false, whitelisted hosts
        /// give true unless blacklisted, and everything else gives false. So a .json path on a
        /// whitelisted host returns false, because the JSON check comes before the whitelist loop.
        /// </summary>
        private static bool ShouldInjectApi(CefFrame frame)
        {
            if (frame == null)
            {
                return true;
            }
            var url = frame.Url?.ToLower();
            if (url == null)
            {
                return true;
            }
            if (url == "about:blank" || url == "about:srcdoc")
            {
                return false;
            }

            var iframeUrl = new Uri(url);

            if (url.StartsWith("ixnevia-extension") || url.StartsWith("ixnevia-store") ||
                url.StartsWith("ixnevia://"))
            {
                return true;
            }

            if (iframeUrl.Scheme == Uri.UriSchemeHttps &&
                (iframeUrl.Host == "www.ixnevia.com" || iframeUrl.Host == "content.ixnevia.com"))
            {
                // Blacklist entries match as substrings anywhere in the whole URL, including host
                // and path.
                return !_blacklistedurls.Any(url.Contains);
            }

            if (iframeUrl.Host.EndsWith(".ixnevia.io") || iframeUrl.Host.EndsWith(".ixnevia.co"))
            {
                return true;
            }

            if (iframeUrl.Host == "ixnevia.io" || iframeUrl.Host == "ixnevia.co")
            {
                return true;
            }

            if (iframeUrl.LocalPath.EndsWith(".json"))
            {
                return false;
            }

            // whitelistied top level domains - other than json files we will inject the API in all of the files
            foreach (var topLevelDomain in _whitelistedtopLevelDomains)
            {
                var whitelistTLD = topLevelDomain.ToLower();
                // Matches the whitelisted name exactly or as a dot-prefixed suffix. For example,
                // an entry "b.c" matches "b.c" and "a.b.c" but not "xb.c".
                if (iframeUrl.Host.ToLower().EndsWith("." + whitelistTLD) || iframeUrl.Host.ToLower().Equals(whitelistTLD))
                {
                    // Check the blacklisted urls, so we wont inject the API in specific urls that are whitelisted
                    foreach (var blacklisted in _blacklistedurls)
                    {
                        // Substring test on the whole lowercased URL, as for the fixed hosts
                        // above.
                        if (url.Contains(blacklisted))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the browser was not yet listed. For an existing entry, its stored
        /// name and main flag are not updated.
        /// </summary>
        private static bool EnsureBrowserAdded(CefBrowser browser, string name = null, bool mainWindow = false)
        {
            lock (s_BrowserInfo.Sync)
            {
                bool shouldAdd = !s_BrowserInfo.Browsers.Any(x => x.Browser.IsSame(browser));
                if (shouldAdd)
                {
                    s_BrowserInfo.Browsers.Add(new BrowserAdditionalInfo.CEFBrowserInfo { Browser = browser, Name = name, IsMainWindow = mainWindow });
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Looks the browser up by identifier; a browser that is not registered counts as not main.
        /// </summary>
        private static bool IsBrowserMainWindow(CefBrowser browser)
        {
            lock (s_BrowserInfo.Sync)
            {
                return s_BrowserInfo.Browsers.FirstOrDefault(x => browser.Identifier == x.Browser.Identifier)?.IsMainWindow ?? false;
            }
        }

        /// <summary>
        /// Records main-frame URLs that start with the extension prefix in the shared frame list,
        /// tagged with the browser id and the browser's registered name. Duplicates are detected by
        /// the URL before '?', across all browsers. For example, after "x?a=1" is recorded, "x?b=2"
        /// is skipped.
        /// </summary>
        internal static void SetFrameNameIfAvailable(CefBrowser browser, CefFrame frame, string url)
        {
            lock (s_BrowserInfo.Sync)
            {
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                string qureystr = url.Split(new string[] { "?" }, StringSplitOptions.RemoveEmptyEntries)[0];
                //add only one frame
                bool alreadyHasFrame = s_BrowserInfo.Frames.FirstOrDefault(x => x.Url?.Split('?')[0] == qureystr) != null;
                if (alreadyHasFrame)
                {
                    return;
                }

                var name = s_BrowserInfo.Browsers.FirstOrDefault(x => x.Browser != null && x.Browser.IsSame(browser));

                // for now only notify mainProcess about hosted app frames
                if (url.StartsWith("ixnevia-extension"))
                {
                    s_BrowserInfo.Frames.Add(new BrowserAdditionalInfo.FrameInfo { Url = url, BrowserId = browser.Identifier, Name = name?.Name });
                }
            }
        }

        /// <summary>
        /// Creates and stores an empty set on first use, so it never returns null. Callers mutate
        /// the shared set directly.
        /// </summary>
        internal HashSet<string> getBrowserFrames(CefBrowser browser)
        {
            HashSet<string> listenerIds;
            if (!s_BrowserIdsToFrameIdLists.TryGetValue(browser.Identifier, out listenerIds))
            {
                listenerIds = new HashSet<string>();
                s_BrowserIdsToFrameIdLists.Add(browser.Identifier, listenerIds);
            }

            return listenerIds;
        }

        /// <summary>
        /// Ignored for frames without a handlers entry. Registering the same event path twice on
        /// one frame throws.
        /// </summary>
        public void AddEventFunctionHanlder(string frameId, string eventPath, EventCefFunctionHandler eventHandler)
        {
            Handlers handler;
            if (m_HandlersByFrameId.TryGetValue(frameId, out handler))
            {
                if (!handler.EventMethodHandlers.ContainsKey(eventPath))
                {
                    handler.EventMethodHandlers.Add(eventPath, eventHandler);
                }
                else
                {
                    throw new Exception($"Duplicate Event Handler: {eventPath}");
                }
            }
        }

        /// <summary>
        /// Idempotent: an existing entry is kept, along with its registered handlers.
        /// </summary>
        private void ensureFrameHandlers(CefFrame frame)
        {
            Handlers handler;
            if (!m_HandlersByFrameId.TryGetValue(frame.Identifier, out handler))
            {
                m_HandlersByFrameId.Add(frame.Identifier, new Handlers());
            }
        }

        /// <summary>
        /// A null frame gets no permissions (value 0). Sub-frames ask the API object by URL first.
        /// Main frames, and sub-frames without a grant, fall back to the fixed-id entry; if that
        /// entry is missing, `TryGetValue` leaves the default value 0.
        /// </summary>
        internal Permissions GetFramePermissions(CefFrame frame)
        {
            Permissions permissions = (Permissions)0;
            if (frame == null)
            {
                return permissions;
            }
            if (!frame.IsMain)
            {
                if (_ixneviaApi?.GetFramePermissions(frame.Url, out permissions) == true)
                {
                    return permissions;
                }
            }
            // hard coded permissions
            s_BrowserToPermissions.TryGetValue(kHardCodedBrowserPermissionsId, out permissions);

            return permissions;
        }

        /// <summary>
        /// Does nothing unless the API object exists and reports `HasAPI`. The event list holds the
        /// message, the top stack frame's function name and script name (each "unknown" when there
        /// is no frame), and the serialized exception. The three plain strings carry an "S_" prefix
        /// and the serialized exception an "O_" prefix. If serialization fails, index 3 is simply
        /// left unset.
        /// </summary>
        private void InvokeUnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
            if (_ixneviaApi == null || !_ixneviaApi.HasAPI)
            {
                return;
            }

            try
            {
                var frameStack = stackTrace?.FrameCount > 0 ? stackTrace?.GetFrame(0) : null;
                using (var list = CefListValue.Create())
                {
                    list.SetString(0, "S_" + exception.Message);
                    list.SetString(1, "S_" + (frameStack != null ? frameStack.FunctionName : "unknown"));
                    list.SetString(2, "S_" + (frameStack != null ? frameStack.ScriptName : "unknown"));
                    try
                    {
                        list.SetString(3, "O_" + JsonUtils.Serialize(exception));
                    }
                    catch { };
                    InvokeEventHandler.InvokeEvent(this, browser, "ixnevia.extensions.onUncaughtException", list);
                }
            }
            catch (Exception Ex)
            {
                Program.logErrorToDisk($"InvokeUnUncaughtException error : {Ex.ToString()}");
            }
        }

        /// <summary>
        /// Ignored for frames that have no handlers entry.
        /// </summary>
        public void AddFunctionHandler(string frameId, GenericCefFunctionHandler handler)
        {
            Handlers cefhandler;
            if (m_HandlersByFrameId.TryGetValue(frameId, out cefhandler))
            {
                cefhandler.MethodHandlers.Add(handler);
            }
        }

        /// <summary>
        /// Ignored for frames without an entry. An entry that is present but null is replaced with
        /// a fresh `Handlers` before the callback is stored under its guid. Failures are logged
        /// along with the callback's name and context URL.
        /// </summary>
        internal void setFunctionCallback(CefFrame frame, int guid, CefFunc cefFunc)
        {
            try
            {
                Handlers cefhandler;
                if (!m_HandlersByFrameId.TryGetValue(frame.Identifier, out cefhandler))
                {
                    return;
                }

                if (cefhandler == null)
                {
                    cefhandler = new Handlers();
                    m_HandlersByFrameId[frame.Identifier] = cefhandler;
                }

                cefhandler.FunctionCallbacks[guid] = cefFunc;
            }
            catch (Exception e)
            {
                Program.logExceptionToDisk(e);
                if (cefFunc != null)
                {
                    RendererLogger.Instance.LogError("Func Name: " + cefFunc.Name + " url: " + cefFunc.ContextUrl);
                }

                if (frame == null)
                {
                    RendererLogger.Instance.LogError("frame is null: " + guid.ToString());
                }
            }
        }

        /// <summary>
        /// Creates the frame's list on first use. `OnContextReleased` later clears and removes it
        /// for that frame.
        /// </summary>
        private static void AddAccessor(string frameId, GenericCefObjectAccessor accessor)
        {
            List<GenericCefObjectAccessor> accessorsForFrame = null;
            if (!accessors_.TryGetValue(frameId, out accessorsForFrame))
            {
                accessorsForFrame = new List<GenericCefObjectAccessor>();
                accessors_[frameId] = accessorsForFrame;
            }
            accessorsForFrame.Add(accessor);
        }

        /// <summary>
        /// Only the first extra info containing the key is parsed. The flag is set after
        /// `ParseFeatures`, so a missing key or a thrown exception leaves parsing open for later
        /// browsers, while a null `CommandLine` still marks it done.
        /// </summary>
        private void ParseFeatures(CefDictionaryValue extraInfo)
        {
            try
            {
                if (this.didPaeseFeatures)
                {
                    return;
                }

                bool hasFeatures = extraInfo.HasKey("ow-enable-features");
                if (!hasFeatures)
                {
                    return;
                }

                var enabledFeaturesCommandLine = extraInfo.GetValue("ow-enable-features").GetString();
                IxneviaSubProcessBase.CommandLine?.ParseFeatures(enabledFeaturesCommandLine);
                this.didPaeseFeatures = true;
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
