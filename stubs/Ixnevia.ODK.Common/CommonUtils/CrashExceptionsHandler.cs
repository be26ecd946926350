// Replacement of the client's CommonUtils library type CrashExceptionsHandler: the client's crash
// reports (the client's own library, not in this repository). A report is a folder in
// HelperCommonConfiguration.CrashesFolder holding report.json and the dump file, if any;
// RunCrashHandler hands the waiting reports to the log, in place of the client's crash reporter.
using System;
using System.IO;
using System.Linq;
using IxneVia.Client.CommonUtils.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxneVia.Client.CommonUtils
{
    public static class CrashExceptionsHandler
    {
        private const string kReportFile = "report.json";
        private const string kHandledFile = "handled";

        /// <summary>
        /// Writes the report folder and returns its path. Null and empty values are left out of
        /// report.json; metadata that is JSON is kept as JSON; the dump file is copied in.
        /// </summary>
        public static string SaveException(Exception exception, string exceptionIdentifier, string version, string product,
            string extraInfo, string userName, string windowName, bool isFatal,
            string userEmail, string userComment, string channel, string installerId, bool isNativeCrash,
            string extensionId, string metadata, string dumpFile, bool showReportDialog,
            int occurrences, string tag)
        {
            var exceptionId = LogItem.getExceptionId(exception);
            var folderName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}_{Sanitize(exceptionIdentifier)}";
            var folder = Path.Combine(HelperCommonConfiguration.CrashesFolder, folderName);
            Directory.CreateDirectory(folder);

            var report = new JObject
            {
                ["exceptionIdentifier"] = exceptionIdentifier,
                ["exceptionHash"] = HashAlgorithmHelper.ComputeMD5Hash(exceptionId, true),
                ["exception"] = exception?.ToString(),
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["isFatal"] = isFatal,
                ["isNativeCrash"] = isNativeCrash,
                ["showReportDialog"] = showReportDialog,
                ["occurrences"] = occurrences
            };
            AddText(report, "version", version);
            AddText(report, "product", product);
            AddText(report, "extraInfo", extraInfo);
            AddText(report, "userName", userName);
            AddText(report, "windowName", windowName);
            AddText(report, "userEmail", userEmail);
            AddText(report, "userComment", userComment);
            AddText(report, "channel", channel);
            AddText(report, "installerId", installerId);
            AddText(report, "extensionId", extensionId);
            AddText(report, "tag", tag);
            if (!string.IsNullOrEmpty(metadata))
            {
                try
                {
                    report["metadata"] = JToken.Parse(metadata);
                }
                catch (JsonException)
                {
                    report["metadata"] = metadata;
                }
            }
            if (!string.IsNullOrEmpty(dumpFile) && File.Exists(dumpFile))
            {
                var copy = Path.Combine(folder, Path.GetFileName(dumpFile));
                File.Copy(dumpFile, copy, true);
                report["dumpFile"] = Path.GetFileName(copy);
            }

            File.WriteAllText(Path.Combine(folder, kReportFile), report.ToString(Formatting.Indented));
            return folder;
        }

        /// <summary>
        /// Writes one log line for each report folder not handed on before, marks it handed on,
        /// and returns how many there were.
        /// </summary>
        public static int RunCrashHandler()
        {
            var logger = LogHelper.GetLogger(false);
            var waiting = Directory.GetDirectories(HelperCommonConfiguration.CrashesFolder)
                .Where(d => !File.Exists(Path.Combine(d, kHandledFile)))
                .OrderBy(d => d, StringComparer.Ordinal)
                .ToList();
            foreach (var folder in waiting)
            {
                var files = string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName));
                logger.LogError($"crash report {folder}: {files}");
                File.WriteAllText(Path.Combine(folder, kHandledFile), DateTime.UtcNow.ToString("o"));
            }
            return waiting.Count;
        }

        private static void AddText(JObject report, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                report[name] = value;
            }
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "exception";
            }
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
