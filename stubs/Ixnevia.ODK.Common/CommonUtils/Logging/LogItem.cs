// Replacement of the client's CommonUtils library type LogItem: how the client identifies an
// exception in its reports (the client's own library, not in this repository).
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace IxneVia.Client.CommonUtils.Logging
{
    public static class LogItem
    {
        // " in File.cs:line 12" (.NET) and " [0x0001a] in <module id>:0" (Mono) vary between builds
        private static readonly Regex s_SourceLocation = new Regex(@"(\s+\[0x[0-9a-fA-F]+\])?\s+in\s+.*?:(line\s+)?\d+\s*$", RegexOptions.Multiline);

        /// <summary>
        /// The exception's identity: type, message and stack frames (without file positions), for
        /// the exception and each inner one, so that the same failure gives the same id.
        /// </summary>
        public static string getExceptionId(Exception exception)
        {
            var id = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                id.Append(current.GetType().FullName).Append(": ").Append(current.Message).Append('\n');
                if (!string.IsNullOrEmpty(current.StackTrace))
                {
                    id.Append(s_SourceLocation.Replace(current.StackTrace, string.Empty)).Append('\n');
                }
            }
            return id.ToString();
        }
    }
}
