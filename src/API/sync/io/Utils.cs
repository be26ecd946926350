/*
 * File helpers for ixnevia.io. One opens a file for reading and, if that fails, clears the
 * read-only flag, grants the current Windows user full control and retries. Others convert
 * encoding names to Encoding objects. The helpers that touch the file system swallow their own
 * errors.
 */
using CEFBrowserProcess.API.sync.io.enums;
using System.Text;
using System.IO;

using System.Security.AccessControl;
using System.Security.Principal;

namespace CEFBrowserProcess.API.sync.io
{
    internal static class Utils
    {
        public static void AddWriteAccessToFile(string serverLogPath)
        {
            try
            {
                FileSecurity fsecurity = File.GetAccessControl(serverLogPath);
                // Adds an allow rule for the current Windows account; the existing rules stay in
                // place.
                FileSystemAccessRule fr = new FileSystemAccessRule(WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
                fsecurity.AddAccessRule(fr);
                File.SetAccessControl(serverLogPath, fsecurity);
            }
            catch { }
        }

        public static void MakeFileReadWrite(string serverLogPath)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(serverLogPath);
                // Returns early when ReadOnly is not set, which avoids a needless attribute write.
                if ((attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    return;
                }
                attributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(serverLogPath, attributes);
            }
            catch { }
        }

        internal static bool CanReadFile(string filename, out FileStream fileStream)
        {
            fileStream = null;
            try
            {
                // FileShare.ReadWrite lets the file open while another process holds it open for
                // writing.
                fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return true;
            }
            catch (System.Exception)
            {
                fileStream?.Dispose();
                fileStream = null;
                // Retry path: clear read-only, add an access rule, then try the same open once
                // more; false means both attempts failed.
                MakeFileReadWrite(filename);
                AddWriteAccessToFile(filename);
                try
                {
                    fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return true;
                }
                catch
                {
                    fileStream?.Dispose();
                    fileStream = null;
                    return false;
                }
            }
        }

        internal static bool ParseEncoding(this string encodingStr, ref encoding encoding)
        {
            if (string.IsNullOrEmpty(encodingStr))
            {
                return false;
            }

            // TryParse is case-sensitive here, and because the argument is passed as out, it
            // overwrites the caller's encoding with the default value even when parsing fails.
            if (!System.Enum.TryParse(encodingStr, out encoding))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// returning encoding object of a given encoding value
        /// </summary>
        internal static Encoding CovertEncoder(this encoding encoding)
        {
            switch (encoding)
            {
                case encoding.Default:
                    return Encoding.Default;
                case encoding.UTF8:
                    return Encoding.UTF8;
                case encoding.UTF32:
                    return Encoding.UTF32;
                case encoding.Unicode:
                    return Encoding.Unicode;
                case encoding.UTF7:
                    return Encoding.UTF7;

                case encoding.ASCII:
                    return Encoding.ASCII;

                case encoding.BigEndianUnicode:
                    return Encoding.BigEndianUnicode;
                // Any value not listed maps to Encoding.Default, the same as encoding.Default.
                default:
                    return Encoding.Default;
            }
        }
    }
}
