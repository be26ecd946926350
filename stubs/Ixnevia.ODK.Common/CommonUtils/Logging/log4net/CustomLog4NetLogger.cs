// Replacement of the client's CommonUtils library type CustomLog4NetLogger: a logger that writes
// one log file (the client's own library, not in this repository). The work is log4net's: each
// logger has its own repository with a size-rolling file appender.
using System;
using System.IO;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace IxneVia.Client.CommonUtils.Logging.log4net
{
    public class CustomLog4NetLogger : ILogger
    {
        private const string kMaximumFileSize = "10MB";
        private static int s_RepositoryCounter;
        private readonly ILog m_Log;

        /// <summary>
        /// Writes to &lt;logFolder&gt;/&lt;filePrefix&gt;&lt;logName&gt;.log (the folder is
        /// created), keeping up to maxBackupFiles rolled files; appendToFile keeps an existing
        /// file's lines instead of starting it anew.
        /// </summary>
        public CustomLog4NetLogger(string logFolder, string filePrefix, string logName, int maxBackupFiles, bool appendToFile)
        {
            Directory.CreateDirectory(logFolder);
            LogFile = Path.Combine(logFolder, (filePrefix ?? string.Empty) + logName + ".log");

            var repositoryName = $"{logName}#{Interlocked.Increment(ref s_RepositoryCounter)}";
            var repository = (Hierarchy)LogManager.CreateRepository(repositoryName);
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = LogFile,
                AppendToFile = appendToFile,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = maxBackupFiles,
                MaximumFileSize = kMaximumFileSize,
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            repository.Root.AddAppender(appender);
            repository.Root.Level = global::log4net.Core.Level.All;
            repository.Configured = true;
            m_Log = LogManager.GetLogger(repositoryName, logName);
        }

        public string LogFile { get; }

        public void LogDebug(string message) => m_Log.Debug(message);

        public void LogInfo(string message) => m_Log.Info(message);

        public void Info(object message, Exception exception) => m_Log.Info(message, exception);

        public void InfoFormat(string format, object arg0) => m_Log.InfoFormat(format, arg0);

        public void InfoFormat(string format, params object[] args) => m_Log.InfoFormat(format, args);

        public void LogWarning(string message) => m_Log.Warn(message);

        public void Warn(object message, Exception exception) => m_Log.Warn(message, exception);

        public void WarnFormat(string format, object arg0) => m_Log.WarnFormat(format, arg0);

        public void WarnFormat(string format, params object[] args) => m_Log.WarnFormat(format, args);

        public void LogError(string message) => m_Log.Error(message);

        public void LogErrorEx(string message, Exception exception) => m_Log.Error(message, exception);

        public void Error(object message, Exception exception) => m_Log.Error(message, exception);

        public void ErrorFormat(string format, params object[] args) => m_Log.ErrorFormat(format, args);
    }
}
