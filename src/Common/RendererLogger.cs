/*
 * Provides one lazily created logger per process. It forwards to a CustomLog4NetLogger that writes
 * into a Log folder under the app data folder, with the process id in its identifier. On creation
 * it records the process command line and the URL and name of each frame in the renderer handler's
 * static browser info. Every forwarding method tolerates a null inner logger, so if creation
 * failed all calls do nothing.
 */
using Ixnevia.Cef;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging.log4net;
using IxneVia.Client.CommonUtils.SharedFramework;
using System;
using System.Diagnostics;
using System.IO;

using System.Linq;

namespace CEFBrowserProcess.Common
{
    public sealed class RendererLogger
    {
        CustomLog4NetLogger _logger;
        static object _sync = new object();
        static string LogFolderPath()
        {
            var ss = FilesHelper.ConvertToSafePath(Path.Combine(HelperCommonConfiguration.IxneviaAppDataFolder, "Log"));
            return ss;
        }
        static RendererLogger _instance;

        /// <summary>
        /// Failures here are swallowed, yet Instance still stores the object. A failed setup is
        /// therefore never retried, and logging stays off for the life of the process.
        /// </summary>
        RendererLogger()
        {
            try
            {
                var processId = Process.GetCurrentProcess().Id;
                string uniqueId = $"ValnoNoError_{processId}";

                _logger = new CustomLog4NetLogger(LogFolderPath(), "", uniqueId, 1, false);
                _logger.LogInfo("process command Line:");
                _logger.LogInfo("=====================");
                _logger.LogInfo(string.Join(" " , Environment.GetCommandLineArgs()));
                
                PrintFames();
            }
            catch { }
        }

        /// <summary>
        /// Exceptions while reading frames are swallowed so that listing frames cannot break logger
        /// creation.
        /// </summary>
        void PrintFames()
        {
            _logger.LogInfo("active frames:");
            _logger.LogInfo("================");
            try
            {
                CEFBrowserProcess.CEF.OWCefRenderProcessHandler.s_BrowserInfo.Frames.ToList().ForEach(f => _logger.LogInfo($"url: '{f.Url}' name:'{f.Name}'"));
                _logger.LogInfo("");
            }
            catch { }
        }
        
        /// <summary>
        /// The check outside the lock skips locking once the logger exists. The check inside the
        /// lock stops two threads from each building one.
        /// </summary>
        public static RendererLogger Instance
        {
            get
            {
                if(_instance != null)
                    return _instance;
                lock (_sync)
                {
                    if (_instance != null)
                        return _instance;

                    _instance = new RendererLogger();
                }
                return _instance;
            }
        }

        public void LogInfo(string message)
        {
            _logger?.LogInfo(message);
        }
        public void Info(object message, Exception exception)
        {
            _logger?.Info(message, exception);
        }
        public void InfoFormat(string format , object arg0)
        {
            _logger?.InfoFormat(format, arg0);
        }
        public void InfoFormat(string format, params object[] args)
        {
            _logger?.InfoFormat(format, args);
        }
        public void LogError(string message)
        {
            _logger?.LogError(message);
        }
        /// <summary>
        /// Error and ErrorFormat append a newline to the message or format before forwarding it.
        /// </summary>
        public void Error(object message, Exception exception)
        {
            _logger?.Error(message+"\n", exception);
        }
        public void ErrorFormat(string format, params object[] args)
        {
            _logger?.ErrorFormat(format + "\n", args);
        }

        public void LogWarning(string message)
        {
            _logger?.LogWarning(message);
        }
        public void Warn(object message, Exception exception)
        {
            _logger?.Warn(message, exception);
        }
        public void WarnFormat(string format, object arg0)
        {
            _logger?.WarnFormat(format, arg0);
        }
        public void WarnFormat(string format, params object[] args)
        {
            _logger?.WarnFormat(format, args);
        }

        public void LogDebug(string message)
        {
            _logger?.LogDebug(message);
        }
    }
}
