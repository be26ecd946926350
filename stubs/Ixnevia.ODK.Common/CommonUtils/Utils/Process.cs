// Replacement of the client's CommonUtils library type Utils.Process: facts about other processes
// (the client's own library, not in this repository). The command line is read from the system's
// /proc/<pid>/cmdline.
using System.IO;
using System.Text;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class Process
    {
        /// <summary>
        /// The process's command line, its arguments joined by spaces. Throws when the system
        /// does not show it (no such process, or no /proc).
        /// </summary>
        public static string GetCommandLine(System.Diagnostics.Process process)
        {
            var raw = File.ReadAllBytes("/proc/" + process.Id + "/cmdline");
            return Encoding.UTF8.GetString(raw).TrimEnd('\0').Replace('\0', ' ');
        }
    }
}
