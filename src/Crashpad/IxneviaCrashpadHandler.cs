/*
 * Runs the crash report receiver for this process. Init ends other crash handler processes, starts
 * a CrashpadWebServer on a fixed port and handles each RequestReceived event. Each request's
 * metadata is written as an indented JSON file named after its pid in the crashpad folder. For the
 * product's browser crashes it then reports a native-crash exception, asking a remote service
 * whether to attach the dump, or defers to a crash report folder created within the last 30
 * seconds. Except during system shutdown, a background task trims old JSON files after each
 * request; the instance is a lazily created singleton and its logger is built on first use.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using IxneVia.Client.CommonUtils.SharedFramework;
using System.Linq;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils.Logging;
using Newtonsoft.Json.Linq;
using IxneVia.Client.API;
using System.IO;
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;

namespace CEFBrowserProcess.Crashpad
{
    class IxneviaCrashpadHandler
    {
        /// <summary>
        /// Stays null until first read through Logger.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// DeleteOldFiles trims only once this many JSON files exist.
        /// </summary>
        private const int kMaxMetaDataFilesInFolder = 20;
        private const int kMaxCrashFolderSize = 1024 * 1024 * 10;
        private CrashpadWebServer _crashWebServer;
        private IxneviaCrashpadHandler()
        {
        }
        private ILogger Logger
        {
            get
            {
                if (_logger == null)
                    InitLogger();
                return _logger;
            }
        }
        /// <summary>
        /// Points logging at the logs folder under the name "crashpad_handler" before fetching the
        /// logger.
        /// </summary>
        private void InitLogger()
        {
            if (_logger != null) return;

            IxneVia.Client.CommonUtils.Logging.LogHelper.InitLogger(HelperCommonConfiguration.LogsFolder, "crashpad_handler");
            _logger = IxneVia.Client.CommonUtils.Logging.LogHelper.GetLogger(false); 
        }
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even if several threads read
        /// Instance at the same time.
        /// </summary>
        private static readonly Lazy<IxneviaCrashpadHandler> _instance = new Lazy<IxneviaCrashpadHandler>(() => { return new IxneviaCrashpadHandler(); });

        public static IxneviaCrashpadHandler Instance {
            get { return _instance.Value; }
        }

        /// <summary>
        /// The event handler is attached even when the server fails to start; in that case only the
        /// error is logged.
        /// </summary>
        public void Init()
        {
            KillExsitingCrashHandlers();
            _crashWebServer = new CrashpadWebServer();
            string error;
            // Listens on fixed port 54288; on failure the reason comes back in error.
            bool success = _crashWebServer.Init(54288, out error);
            if (!success)
            {
                Logger?.LogError($"Fail to start crash handler service: {error}");
            }
            _crashWebServer.RequestReceived += RequestReceived;
        }

        /// <summary>
        /// Exsiting crash handler processes are not guaranteed to close, so we need to do this ourlselves.
        /// </summary>
        private void KillExsitingCrashHandlers()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                // Candidates are matched by process name and then filtered by process id and
                // command line.
                var crashPads = Process.GetProcessesByName("ValnoNo");
                if (crashPads == null || crashPads.Length == 0) return;
                foreach (var crashPad in crashPads.Where(x => 
                {
                    try 
                    {
                        if (x.Id == current.Id)
                        {
                            // skip current crash handler, it's handling new requests
                            return false;
                        }
                        var cmdLine = IxneVia.Client.CommonUtils.Utils.Process.GetCommandLine(x);
                        // A process whose command line cannot be read makes the filter return
                        // false, so it is left running.
                        return cmdLine.Contains("type=crashpad-handler");
                    } 
                    catch 
                    {
                        return false;
                    }
                }))
                {
                    try
                    {
                        // A failed kill is ignored so the remaining processes are still tried.
                        crashPad.Kill();
                    }
                    catch 
                    {
                    }

                }
            }
            catch 
            {
            }

        }

        private void RequestReceived(object sender, CrashpadWebServer.RequestReceivedEventsArgs e)
        {
            try
            {
                // Without metadata nothing is written and no cleanup is scheduled.
                if (e.Metadata == null) return;
                string message = JsonConvert.SerializeObject(e.Metadata, Formatting.Indented);
                // Path.GetFileName keeps only the last path segment of pid, so the file stays in
                // the crashpad folder; a repeated pid overwrites its earlier file, and a missing
                // pid gives the name ".json".
                var jsonFile = Path.Combine(HelperCommonConfiguration.CrashPadFolder, $"{Path.GetFileName((string)e.Metadata["pid"])}.json");
                File.WriteAllText(jsonFile, message);
                
                try //  report Exception to Log Exception  
                {
                    // Only the product's browser crashes are reported; other metadata is just
                    // saved. Errors here are swallowed so cleanup is still scheduled.
                    if (((string)e.Metadata["product"]) == "Ixnevia" && ((string)e.Metadata["ptype"] == "browser"))
                    {
                        // GetSystemMetrics returns nonzero for this index while the session is
                        // shutting down; returning here also skips scheduling DeleteOldFiles.
                        if (GetSystemMetrics(SM_SHUTTINGDOWN) != 0)
                        {
                            // Skip reporting while the PC shuts down
                            return;
                        }
                        
                        GenerateException(message, e.Metadata);
                    }
                }
                catch { }

                // Runs on the thread pool without waiting; DeleteOldFiles locks the instance, so
                // overlapping runs go one at a time.
                Task.Run(() =>
                {
                    DeleteOldFiles();
                });
            }
            catch (Exception exp)
            {
                Logger.LogErrorEx("Write crash metadata json error:" + (e.Metadata?.ToString() ?? "null"), exp);
            }
        }

        /// <summary>
        /// File version of the running assembly, sent with the tracking stat and the saved
        /// exception.
        /// </summary>
        private static string GetVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        private void DeleteOldFiles()
        {
            try
            {
                lock (this)
                {
                    var files = from f in Directory.GetFiles(HelperCommonConfiguration.CrashPadFolder, "*.json", SearchOption.TopDirectoryOnly)
                                orderby new FileInfo(f).CreationTime descending
                                select f;

                    // Example: 19 files deletes nothing; 20 files leaves the 10 newest; 25 files
                    // deletes the 15 oldest.
                    if (files.Count() < kMaxMetaDataFilesInFolder) return;

                    var objDir = files.ToArray();


                    // Files are sorted newest first by creation time, so starting at index 10
                    // keeps the ten newest.
                    for (int i = 10; i < objDir.Length; i++)
                    {
                        try
                        {
                            File.Delete(objDir[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            { 
            }
        }

        private void DeleteByLimit()
        {
            if (GetDirectorySize(HelperCommonConfiguration.CrashPadFolder) < kMaxCrashFolderSize)
                return;

            try
            {
                FileInfo[] files = new DirectoryInfo(HelperCommonConfiguration.CrashPadFolder).GetFiles();
                long usedBytes = 0;
                bool exceededLimit = false;
                foreach (FileInfo file in files)
                {
                    if (!exceededLimit)
                    {
                        usedBytes += file.Length;
                        if (usedBytes >= (long)(kMaxCrashFolderSize * 0.75))
                            exceededLimit = true;
                    }
                    try 
                    {
                    if (exceededLimit)
                        File.Delete(file.FullName);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            { 
            }            
        }

        private static long GetDirectorySize(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath)) return 0;
                DirectoryInfo directory = new DirectoryInfo(folderPath);
                return directory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
            }
            catch 
            {
                return 0;
            }
        }

        private readonly string kNativeCrashExceptionName = "NativeCrash";
        /// <summary>
        /// metaDataJsonFile receives the serialized metadata text from RequestReceived, not a path.
        /// </summary>
        private void GenerateException(string metaDataJsonFile, JObject metadata)
        {
            string dumpFile = string.Empty;
            try {
                // Stays empty when the metadata has no filename or the combine fails; only the
                // last path segment of filename is used.
                dumpFile = Path.Combine(HelperCommonConfiguration.CrashPadFolder, Path.GetFileName((string)metadata["filename"]));
            } catch{ }

            // This exception only feeds the hash sent to the log service; a new exception carrying
            // exceptionIdentifier is what gets saved.
            var ixneviaException = new Exception(kNativeCrashExceptionName);
            string exceptionIdentifier = kNativeCrashExceptionName;
            
            bool dumpAttached = false;
            // The dump counts as attached only when the service answers IncludeDump true, which
            // also switches the identifier to the "WithDump" form.
            if (!string.IsNullOrEmpty(dumpFile) && AttachDumpFileToException(ixneviaException))
            {
                // Dump file was found and will be sent to Log Exceptions service
                exceptionIdentifier = kNativeCrashExceptionName + "WithDump";
                dumpAttached = true;
            }

            string username = string.Empty;

            try
            {
            // Any failure leaves the username empty.
            username = new ClientIxneviaInfo().LastKnownUsername;
            } catch { }

            // make sure that Ixnevia was not the one that created crash report
            if (IxneviaAlreadyCreatedCrashReport(dumpFile))
            {
                // A recent crash folder means the dump has already been copied there; the crash
                // handler runs instead, and no stat or separate exception is recorded.
                CrashExceptionsHandler.RunCrashHandler();
                return;
            }

            // Records the stat and saves the exception with the metadata JSON text, passing the
            // dump path only when the service asked for it.
            IxneviaAPI.Tracking.InsertStats(eIxneviaTracking.IxneviaNativeCrash, GetVersion());
            CrashExceptionsHandler.SaveException(new Exception(exceptionIdentifier), exceptionIdentifier, GetVersion(), "ixnevia", null,
                username, null, false, string.Empty, string.Empty, string.Empty, string.Empty, true,
                string.Empty, 
                metaDataJsonFile, dumpAttached ? dumpFile : string.Empty, false,
                0, string.Empty);
        }

        /// <summary>
        /// Returns true for the first subfolder of the crashes folder created within the last 30
        /// seconds, after copying the dump into it under the same file name. Example: a folder
        /// created 12 s ago matches, one created 45 s ago is skipped. If several match, enumeration
        /// order picks one.
        /// </summary>
        private bool IxneviaAlreadyCreatedCrashReport(string dumpFile)
        {
            try
            {
                var crashDir = HelperCommonConfiguration.CrashesFolder;
                if (!Directory.Exists(crashDir)) return false;
                foreach (var dir in Directory.EnumerateDirectories(crashDir))
                {
                    try
                    {
                        // Both times are compared in UTC, so the local time zone does not shift
                        // the 30-second window.
                        var timeDiff = (DateTime.UtcNow - (new DirectoryInfo(dir).CreationTime.ToUniversalTime()));
                        if (timeDiff.TotalSeconds > 30) continue;

                        // Ixnevia already created the crash report
                        // Copy dmp file to the created folder
                        if (!string.IsNullOrEmpty(dumpFile) && File.Exists(dumpFile))
                        {
                            try
                            {
                                // A failed copy, for example when the file already exists, still
                                // returns true.
                                File.Copy(dumpFile, Path.Combine(dir, new FileInfo(dumpFile).Name));
                            }
                            catch 
                            {
                            }
                        }

                        return true;
                    }
                    catch
                    {
                        // A folder whose creation time cannot be read is skipped.
                        continue;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        const string kLogExceptionsUrl = "https://log.example/Exceptions/v2/LogException?ExceptionHash={0}";
        /// <summary>
        /// Sends a GET with the MD5 hash of the exception id in the query and returns the body's
        /// IncludeDump flag on 200 or 204. Other statuses throw into the catch; any network or
        /// parse error, including an empty body, and a missing flag all give false.
        /// </summary>
        private bool AttachDumpFileToException(Exception theException)
        {
            try
            {
                string hash = HashAlgorithmHelper.ComputeMD5Hash(LogItem.getExceptionId(theException), true);
                WebRequest testRequest = WebRequest.Create(string.Format(kLogExceptionsUrl, hash));
                testRequest.Method = "GET";
                using (WebResponse webResponse = testRequest.GetResponse())
                {
                    var status = ((HttpWebResponse)webResponse).StatusCode;
                    switch (status)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.NoContent:
                            using (StreamReader responseReader = new StreamReader(((HttpWebResponse)webResponse).GetResponseStream()))
                            {
                                JObject jsonResponse = JObject.Parse(responseReader.ReadToEnd());
                                if (jsonResponse == null) return false;
                                if (jsonResponse["IncludeDump"] == null) return false;
                                return (bool)jsonResponse["IncludeDump"];
                            }
                        default:
                            throw new Exception(string.Format("Received Status Code: {0}", status));
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Index passed to GetSystemMetrics to ask whether the session is shutting down.
        /// </summary>
        const int SM_SHUTTINGDOWN = 0x2000;
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int smIndex);
    }
}
