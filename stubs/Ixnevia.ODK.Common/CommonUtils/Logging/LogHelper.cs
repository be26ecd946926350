// Replacement of the client's CommonUtils library type LogHelper: the process's shared logger (the
// client's own library, not in this repository). InitLogger sets its file; until then it writes
// to "<process name>.log" in HelperCommonConfiguration.LogsFolder.
using System;
using IxneVia.Client.CommonUtils.Logging.log4net;

namespace IxneVia.Client.CommonUtils.Logging
{
    public static class LogHelper
    {
        private const int kMaxBackupFiles = 5;
        private static readonly object s_Sync = new object();
        private static CustomLog4NetLogger s_Logger;

        /// <summary>From now on the shared logger writes to &lt;logFolder&gt;/&lt;logName&gt;.log.</summary>
        public static void InitLogger(string logFolder, string logName)
        {
            var logger = new CustomLog4NetLogger(logFolder, string.Empty, logName, kMaxBackupFiles, true);
            lock (s_Sync)
            {
                s_Logger = logger;
            }
        }

        /// <summary>
        /// A logger that writes through the shared logger as it is at each call; with
        /// alsoToConsole every line goes to standard error too.
        /// </summary>
        public static ILogger GetLogger(bool alsoToConsole)
        {
            return new SharedLogger(alsoToConsole);
        }

        internal static CustomLog4NetLogger Current
        {
            get
            {
                lock (s_Sync)
                {
                    if (s_Logger == null)
                    {
                        string name;
                        using (var process = System.Diagnostics.Process.GetCurrentProcess())
                        {
                            name = process.ProcessName;
                        }
                        s_Logger = new CustomLog4NetLogger(HelperCommonConfiguration.LogsFolder, string.Empty, name, kMaxBackupFiles, true);
                    }
                    return s_Logger;
                }
            }
        }

        private sealed class SharedLogger : ILogger
        {
            private readonly bool m_AlsoToConsole;

            public SharedLogger(bool alsoToConsole)
            {
                m_AlsoToConsole = alsoToConsole;
            }

            public void LogError(string message)
            {
                Current.LogError(message);
                if (m_AlsoToConsole)
                {
                    Console.Error.WriteLine(message);
                }
            }

            public void LogErrorEx(string message, Exception exception)
            {
                Current.LogErrorEx(message, exception);
                if (m_AlsoToConsole)
                {
                    Console.Error.WriteLine(message + Environment.NewLine + exception);
                }
            }
        }
    }
}
